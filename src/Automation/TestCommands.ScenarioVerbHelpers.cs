using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using ValheimMMO.Quests;
using ValheimMMO.World;
using static ValheimMMO.Automation.BalanceArena;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    // ---------------- game-state queries ---------------------------------

    /// Casts a named ability of the current class through AbilityRunner.TryUse,
    /// so the costs / cast time / cooldowns under test are the production ones.
    private static object Use(string name)
    {
        var p = Me; var c = ClassRegistry.Of(p) ?? throw new InvalidOperationException("no class");
        var a = c.Abilities.FirstOrDefault(x =>
            string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"{c.Name} has no ability '{name}'. " +
                $"Has: {string.Join(", ", c.Abilities.Select(x => x.Name))}");
        // The message count and every "before" value are taken ahead of TryUse, so the deltas and
        // announced lines cover this cast only.
        int msgs = MessagesTotal;
        int before = AbilityRunner.Charges(a);
        float res = ClassResource.Current, hp = p.GetHealth(), sta = p.GetStamina();
        // The TryUse result is not kept. Whether the cast went off is read from the before/after
        // snapshots of charges, resource, health, stamina and cooldowns.
        AbilityRunner.TryUse(p, a);
        int after = AbilityRunner.Charges(a);
        return new
        {
            ability = a.Name, rank = Spellbook.Rank(p, a),
            // The cast's own charge spend.
            charges = after < before,
            casting = AbilityRunner.Casting?.Ability == a,
            castMax = a.CastTime, channelMax = a.ChannelTime,
            chargesBefore = before, chargesAfter = after,
            cooldownS = System.Math.Round(AbilityRunner.CooldownRemaining(a), 2),
            resourceBefore = System.Math.Round(res, 1), resourceAfter = System.Math.Round(ClassResource.Current, 1),
            healthBefore = System.Math.Round(hp, 1), healthAfter = System.Math.Round(p.GetHealth(), 1),
            staminaBefore = System.Math.Round(sta, 1), staminaAfter = System.Math.Round(p.GetStamina(), 1),
            stamina = System.Math.Round(p.GetMaxStamina(), 1),
            gcdS = System.Math.Round(AbilityRunner.GlobalCooldownRemaining, 2),
            // Every message since the cast began.
            announced = MessagesSince(msgs),
        };
    }

    /// A class ability BY NAME.
    private static AbilityDef Ability(string name)
    {
        var c = ClassRegistry.Of(Me) ?? throw new InvalidOperationException("no class");
        return c.Abilities.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"{c.Name} has no ability '{name}'");
    }

    /// Learns a spellbook entry: `ability` is its Name. `trainer` is an
    /// optional NPC id.
    private static object Train(string name, string trainer = null)
    {
        var a = Ability(name);
        long gold = ValheimMMO.Currency.Gold.Get(Me);
        // The ?? belongs to the lookup branch: a null trainer gives a null NPC, and only a trainer
        // id with no NPC throws.
        var at = trainer == null ? null : QuestManager.Db.npcs.FirstOrDefault(n => n.id == trainer)
            ?? throw new ArgumentException($"no NPC {trainer}");
        bool ok = Spellbook.Train(Me, a, out string why, at);
        return new { learned = ok, why, rank = Spellbook.Rank(Me, a), goldBefore = gold, goldAfter = ValheimMMO.Currency.Gold.Get(Me) };
    }

    /// Drinks the inventory item with this prefab name (a potion), through the
    /// player's consume path, reporting the lines it announced.
    private static object Consume(string prefab)
    {
        var it = Find(prefab) ?? throw new ArgumentException($"'{prefab}' is not in the inventory");
        int msgs = MessagesTotal;
        bool ok = Me.ConsumeItem(Me.GetInventory(), it, false);
        return new { consumed = ok, announced = MessagesSince(msgs) };
    }

    /// Learns a profession: `name` is a SecondaryProfession, CraftProfession
    /// or GatherProfession value. Reports the gold before and after.
    private static object LearnProfession(string name)
    {
        long gold = ValheimMMO.Currency.Gold.Get(Me);
        bool ok;
        string why;
        // The enums are tried in this order, so a name valid in more than one goes to the first.
        if (Enum.TryParse(name, true, out SecondaryProfession s)) ok = Crafting.LearnSecondary(Me, s, out why);
        else if (Enum.TryParse(name, true, out CraftProfession c)) ok = Crafting.Learn(Me, c, out why);
        else if (Enum.TryParse(name, true, out GatherProfession g)) ok = Gathering.Learn(Me, g, out why);
        else throw new ArgumentException($"no profession '{name}'");
        // Knows is checked with Canonical applied to the raw name, not the parsed enum value.
        return new { learned = ok, why, knows = Crafting.Knows(Me, Crafting.Canonical(name)), goldBefore = gold, goldAfter = ValheimMMO.Currency.Gold.Get(Me) };
    }

    private static object Mastery(string nodeId)
    {
        var p = Me;
        // A class with no tree throws. The first branch holding the node id wins.
        foreach (var br in MasteryTrees.For(ProgressionData.Get(p).ClassId) ?? throw new InvalidOperationException("no mastery tree"))
        {
            var n = br.Nodes.FirstOrDefault(x => x.Id == nodeId);
            if (n == null) continue;
            // CanLearn runs first so its reason can be reported, and Learn is only called when it
            // passes.
            bool could = MasteryTrees.CanLearn(p, br, n, out var why);
            return new
            {
                learned = could && MasteryTrees.Learn(p, br, n),
                why = could ? null : why, rank = MasteryTrees.Rank(p, n.Id), available = MasteryTrees.Available(p),
            };
        }
        // Reached only when no branch has a node with this id.
        throw new ArgumentException($"no mastery node '{nodeId}'");
    }

    /// Zone facts at a position: the start location when no coordinates are
    /// given. Up to 30 valid objects of the zone that have no instance yet are
    /// listed.
    private static object DiagArea(JObject args = null)
    {
        if (!ZoneSystem.instance || !ZNetScene.instance) throw new InvalidOperationException("no world");
        Vector3 pos;
        // Coordinates are used when x is present. y defaults to 0, and z is read as required.
        if (args?["x"] != null)
            pos = new Vector3((float)args["x"], (float?)args["y"] ?? 0, (float)args["z"]);
        else if (!ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out pos))
            return new { start = "unknown" };
        var z = ZoneSystem.GetZone(pos);
        var zdos = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(z, new SimulationDistance(1, 0), zdos);
        // IsPrefabZDOValid is reached through Traverse.
        var valid = Traverse.Create(ZNetScene.instance);
        // The prefab check goes through reflection for each ZDO. Only objects with no live
        // instance are kept, and Take(30) stops the scan once 30 have passed.
        var creatures = zdos.Where(t => valid.Method("IsPrefabZDOValid", t).GetValue<bool>() &&
                ZNetScene.instance.FindInstance(t) == null).Select(t => new
                {
                    prefab = ZNetScene.instance.GetPrefab(t.GetPrefab())?.name ?? t.GetPrefab().ToString(),
                    at = new[] { Mathf.Round(t.GetPosition().x), Mathf.Round(t.GetPosition().y), Mathf.Round(t.GetPosition().z) },
                    owner = t.GetOwner(),
                }).Take(30).ToArray();
        // Teleport state read through Traverse; null without a local player.
        var tp = Player.m_localPlayer != null ? Traverse.Create(Player.m_localPlayer) : null;
        return new
        {
            pos = new[] { pos.x, pos.y, pos.z },
            zoneLoaded = ZoneSystem.instance.IsZoneLoaded(z),
            areaReady = ZNetScene.instance.IsAreaReady(pos + Vector3.up * 2f),
            zdoCount = zdos.Count, creatures,
            teleporting = tp?.Field<bool>("m_teleporting").Value,
            teleportTarget = tp != null ? new[]
            {
                tp.Field<Vector3>("m_teleportTargetPos").Value.x,
                tp.Field<Vector3>("m_teleportTargetPos").Value.z,
            } : null,
            teleportTimer = tp?.Field<float>("m_teleportTimer").Value,
            distantTeleport = tp?.Field<bool>("m_distantTeleport").Value,
        };
    }

    // ---------------- display catalogue ----------------------------------

    /// Every prefab a display render needs, as one blob: the creatures the
    /// world can spawn, and the weapons and armour in ObjectDB with their
    /// recipe data.
    private static object Catalog() => new
    {
        creatures = ZNetScene.instance.m_prefabs
            .Select(go => new { go, c = go.GetComponent<Character>() })
            .Where(x => x.c != null && !(x.c is Player))
            .Select(x => new
            {
                prefab = x.go.name, name = x.c.m_name,
                faction = x.c.m_faction.ToString(), health = x.c.m_health,
                boss = x.c.m_boss, killFlag = x.c.m_defeatSetGlobalKey,
            })
            .OrderBy(x => x.faction).ThenBy(x => x.health).ToArray(),
        items = ObjectDB.instance.m_items.Select(go => go.GetComponent<ItemDrop>())
            .Where(d => d != null).Select(d => new { d, it = d.m_itemData })
            .Where(x => x.it.IsWeapon() || x.it.IsEquipable())
            .Select(x =>
            {
                // No recipe gives a null station and costs and a stationLevel of 0. Resource
                // entries without an item are left out of costs.
                var rec = ObjectDB.instance.GetRecipe(x.it);
                return new
                {
                    prefab = x.d.gameObject.name,
                    type = x.it.m_shared.m_itemType.ToString(),
                    skill = x.it.m_shared.m_skillType.ToString(),
                    damage = Math.Round(x.it.GetDamage(1, 0).GetTotalDamage()),
                    armor = Math.Round(x.it.GetArmor(1, 0)),
                    station = rec != null && rec.m_craftingStation != null ? rec.m_craftingStation.m_name : null,
                    stationLevel = rec?.m_minStationLevel ?? 0,
                    costs = rec?.m_resources?.Where(q => q.m_resItem != null)
                        .Select(q => q.m_resItem.gameObject.name).ToArray(),
                };
            }).ToArray(),
    };

    // ---------------- arena actions --------------------------------------

    /// Sets a new creature down `distance` metres ahead of the player, on
    /// the ground, facing them. Set to `level` right away when above 1.
    private static object Spawn(string prefabName, float distance, int level)
    {
        var p = Me;
        var prefab = ZNetScene.instance?.GetPrefab(prefabName)
            ?? throw new ArgumentException($"no prefab '{prefabName}'");
        // Flattened forward; a near-zero one falls back to the player's own
        // facing, so the look rotation never gets a degenerate vector.
        Vector3 fwd = GameCamera.instance
            ? GameCamera.instance.transform.forward : p.transform.forward;
        fwd.y = 0;
        fwd = fwd.sqrMagnitude < 0.01f ? p.transform.forward : fwd.normalized;
        var pos = p.transform.position + fwd * distance;
        // Without a ZoneSystem the spawn keeps the player's height instead of the ground height
        // plus 0.2 m.
        if (ZoneSystem.instance) pos.y = BalanceArena.Ground(pos) + 0.2f;
        // Rotated along -fwd so the creature faces the player it was spawned in front of.
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-fwd));
        var c = go.GetComponent<Character>();
        if (c == null) { ZNetScene.instance.Destroy(go); throw new ArgumentException($"'{prefabName}' is not a creature"); }
        // Level 1 or below leaves the prefab's own level.
        if (level > 1) c.SetLevel(level);
        // Turns the player toward the spawn.
        p.SetLookDir(fwd);
        TestPeace.MarkTestSpawn(go);
        // Keyed by Unity instance id. That id is returned to the caller and used by FindCreature
        // when no zdo is given.
        Spawned[go.GetInstanceID()] = c;
        return Describe(go.GetInstanceID(), c);
    }

    /// Every fact a balance scenario reads back: health, effective level,
    /// aggro and the thing it is chasing, and who owns it.
    private static object Describe(int id, Character c)
    {
        // A null or dead creature reports alive false and health 0. maxHealth is still read for a
        // dead one.
        bool ok = c != null && !c.IsDead();
        var ai = ok ? c.GetComponent<MonsterAI>() : null;
        return new
        {
            id, name = c != null ? c.m_name : null, alive = ok,
            health = Math.Round(ok ? c.GetHealth() : 0d, 1),
            maxHealth = Math.Round(c != null ? c.GetMaxHealth() : 0d, 1),
            level = ok ? MobLevels.EffectiveLevel(c) : 0,
            hasTarget = ok && ai != null && Player.m_localPlayer != null &&
                AiTarget(ai) == Player.m_localPlayer,
            targetName = ok && ai != null && AiTarget(ai) != null ? AiTarget(ai).GetHoverName() : null,
            pos = c != null ? new[] { (float)Math.Round(c.transform.position.x, 1), (float)Math.Round(c.transform.position.y, 1), (float)Math.Round(c.transform.position.z, 1) } : null,
            distToMe = ok && Player.m_localPlayer != null ? Math.Round(Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position), 1) : -1d,
            owner = c != null && c.GetComponent<ZNetView>()?.GetZDO() != null ? c.GetComponent<ZNetView>().GetZDO().GetOwner() : 0L,
            localAuthority = c != null && c.IsOwner(),
            rank = ok ? MobLevels.GetRank(c).ToString() : null,
            zdo = c != null && c.GetComponent<ZNetView>()?.GetZDO() != null ? c.GetComponent<ZNetView>().GetZDO().m_uid.ToString() : null,
        };
    }

    /// A creature by its in-process instance id, or by the "owner:id" zdo
    /// string, found by FindInstance in the local zone (a controller only sees
    /// a creature, never its in-process id).
    private static Character FindCreature(JObject args, out int id)
    {
        id = (int?)args["id"] ?? 0;
        // A zdo string takes precedence over id. It must be "owner:id"; a missing colon or a
        // non-numeric part throws before any lookup. `id` stays 0 unless given, and Describe
        // reports it as is.
        if (args["zdo"] != null)
        {
            var parts = ((string)args["zdo"]).Split(':');
            var go = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
            var c = go ? go.GetComponent<Character>() : null;
            if (!c) throw new ArgumentException($"no creature with zdo {args["zdo"]} here");
            return c;
        }
        // The Unity bool check also rejects entries whose object has since been destroyed.
        if (!(Spawned.TryGetValue(id, out var c2) && c2)) throw new ArgumentException($"no spawned creature {id}");
        return c2;
    }
    private static object CreatureInfo(JObject args) { var c = FindCreature(args, out int id); return Describe(id, c); }

    private static object CreatureSet(JObject args, float? healthPct)
    {
        var c = FindCreature(args, out int id);
        if (healthPct.HasValue)
        {
            // Adopt mob authority before setting its health.
            var netView = c.GetComponent<ZNetView>();
            // Ownership is claimed only on a valid view that another peer owns.
            if (netView && netView.IsValid() && !netView.IsOwner()) netView.ClaimOwnership();
            // The fraction is clamped to 0..1 of max health: 0.25 on 400 gives 100, and 1.5 gives
            // 400.
            c.SetHealth(c.GetMaxHealth() * Mathf.Clamp01(healthPct.Value));
            // The damage ledger is cleared only together with a health change.
            if ((bool?)args["clearLedger"] == true)
                ValheimMMO.Progression.DamageLedger.TestClear(c);
        }
        return Describe(id, c);
    }

    /// Adopts authority over EVERY creature this runner spawned (from
    /// whichever client happens to look after them) and removes them.
    private static object Despawn()
    {
        int removed = 0; var reclaimed = new List<string>();
        foreach (var c in Spawned.Values)
        {
            if (!c) continue;
            var netView = c.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) continue;
            // The uid is noted before ClaimOwnership, because after the claim IsOwner is always
            // true and the previous owner can't be told apart.
            if (!netView.IsOwner()) reclaimed.Add(netView.GetZDO().m_uid.ToString());
            // Ownership is claimed before Destroy on every entry, whether or not this client
            // already owned it.
            netView.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
            removed++;
        }
        // Cleared even when entries were skipped as destroyed or invalid, so `removed` can be
        // lower than the number of spawns tracked.
        Spawned.Clear();
        return new { removed, reclaimed };
    }

    /// Puts `count` of a prefab in the player's inventory. The item is built
    /// by ItemCodec.NewItem from the prefab name. No world drop involved.
    private static object Give(string prefab, int count)
    {
        var item = ItemCodec.NewItem(prefab, count)
            ?? throw new ArgumentException($"no item '{prefab}'");
        // AddItem can return false, for example when there is no room; the result is reported as
        // `added`.
        bool ok = Me.GetInventory().AddItem(item);
        return new { prefab, count, added = ok };
    }

    /// <summary>
    /// Case-insensitive match on the drop prefab; the first match wins. Items with no drop prefab
    /// never match.
    /// </summary>
    private static ItemDrop.ItemData Find(string prefab) =>
        Me.GetInventory().GetAllItems().FirstOrDefault(i =>
            i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase));

    /// Equips an inventory item by prefab name and reports what actually
    /// happened, with the player state around it.
    private static object Equip(string prefab)
    {
        var it = Find(prefab) ?? throw new ArgumentException($"'{prefab}' is not in the inventory");
        // Snapshot taken before equipping, so `announced` holds only the lines from this equip.
        int msgs = MessagesTotal;
        bool ok = Me.EquipItem(it);
        return new { prefab, ok, equipped = it.m_equipped, announced = MessagesSince(msgs),
            state = new { inAttack = Me.InAttack(), inDodge = Me.InDodge(), swimming = Me.IsSwimming(),
                grounded = Me.IsOnGround(), dead = Me.IsDead(),
                contained = Me.GetInventory().ContainsItem(it), durability = it.m_durability,
                equipSlot = Me.IsItemEquiped(it) } };
    }

    private static object RemoveItems(string prefab)
    {
        var inv = Me.GetInventory();
        var owned = inv.GetAllItems().Where(i => i.m_dropPrefab != null &&
            string.Equals(i.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase)).ToList();
        // The list was materialised first, so removing items doesn't change the sequence being
        // walked. An equipped item is unequipped before it leaves the inventory.
        foreach (var it in owned) { if (it.m_equipped) Me.UnequipItem(it, false); inv.RemoveItem(it); }
        return new { removed = owned.Count };
    }

    /// <summary>
    /// Items without a drop prefab are listed under their shared name.
    /// </summary>
    private static object Inventory() => Me.GetInventory().GetAllItems().Select(i => new
    {
        prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name,
        display = ItemCodec.DisplayName(i), stack = i.m_stack, quality = i.m_quality,
        equipped = i.m_equipped, rarity = LootRoller.HasRarity(i) ? LootRoller.GetRarity(i).ToString() : null,
    }).ToArray();

    /// The staged loot window's contents, and — take=true — a "take all" run
    /// through LootWindow.TakeAll after they are read. Returns
    /// {count, entries, taken}; `taken` echoes the take flag.
    private static object LootWindowState(bool take)
    {
        // ToArray runs the query now, so the entries show the window before TakeAll below. A
        // deferred query would read it after the take.
        var entries = LootWindow.Entries.Select(e => new
        {
            // The stack as staged, before the take.
            prefab = e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "",
            display = ItemCodec.DisplayName(e.Item), stack = e.Item.m_stack,
        }).ToArray();
        if (take) LootWindow.TakeAll();
        return new { count = entries.Length, entries, taken = take };
    }

    /// The effective values the assertions read: remaining time per active
    /// buff, absorb remaining — and every status effect currently on the
    /// player, so the no-double-dip invariant can be checked rather than assumed.
    private static object BuffState() => new
    {
        bonuses = Buffs.All.Where(kv => Buffs.IsActive(kv.Key)).ToDictionary(kvPair => kvPair.Key, kv => Math.Round(Buffs.Remaining(kv.Key), 1)),
        absorbLeft = Math.Round(Combat.AbsorbLeft, 1),
        statuses = Me.GetSEMan().GetStatusEffects().Select(se => se.name).ToArray(),
    };
}
