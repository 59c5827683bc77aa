/*
 * Answers test-automation commands about resettable world content (pickables, locations, creature
 * drops, per-character key chests) and about puzzle courses. It also includes a helper that
 * resolves a creature from a spawn id or a ZDO id. Each handler switches on the command name and
 * reads optional fields from the JSON arguments. It puts an anonymous object in result for the
 * caller to serialize, and returns false for any command it does not know so the caller can try
 * other handlers. Some commands throw InvalidOperationException or ArgumentException when the
 * world is not loaded or a required argument is missing. Several puzzle commands change static
 * test switches or the local player's progress, and those changes persist after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Stats;
using ValheimMMO.Puzzles;
using ValheimMMO.World;
using Object = UnityEngine.Object;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// A creature by the id a spawn returned, or by its ZDO ("author:uid").
        /// </summary>
        static Character LedgerTarget(JObject args)
        {
            // The spawn id is tried first; an id that is not in Spawned falls through to the ZDO
            // lookup instead of failing.
            if (args["id"] != null && Spawned.TryGetValue((int)args["id"], out var ch)) return ch;
            var zdo = (string)args["zdo"];
            // With no ZDO string or no scene yet, the result is null rather than an exception.
            if (string.IsNullOrEmpty(zdo) || ZNetScene.instance == null) return null;
            var parts = zdo.Split(':');
            // "123456:42" parses to author 123456 and uid 42; "1:2:3", a missing colon or a
            // non-numeric part gives null.
            if (parts.Length != 2 || !long.TryParse(parts[0], out var author)
                || !uint.TryParse(parts[1], out var uid)) return null;
            // FindInstance only finds objects instantiated in this scene, so a creature in an
            // unloaded area gives null here.
            var instance = ZNetScene.instance.FindInstance(new ZDOID(author, uid));
            if (instance == null) return null;
            // The object may have no Character component (a chest, say), and then GetComponent
            // yields null.
            return instance.GetComponent<Character>();
        }

        /// <summary>
        /// Returns true with result set for the reset commands below; for any other command it
        /// returns false and leaves result null.
        /// </summary>
        static bool TryHandleProgressionResets(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                // Reports each named prefab's Pickable settings and whether ResourceRefresh's pick
                // set currently holds its stable hash.
                case "reset_pickables":
                {
                    if (ZNetScene.instance == null) throw new InvalidOperationException("no world yet");
                    var rows = new List<object>();
                    var pick = ResourceRefresh.PickSet();
                    // A missing or non-array "names" becomes an empty array, so the reply has no
                    // rows but still reports whether refresh is enabled.
                    foreach (var name in (args["names"] as JArray ?? new JArray()).Select(t => (string)t))
                    {
                        var prefab = ZNetScene.instance.GetPrefab(name);
                        var pickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
                        // Sentinels keep rows uniform: respawn is -1 when the prefab has no
                        // Pickable, and waitMin is -1.0 when the name is not due. "permanent"
                        // means a respawn time of 0 or less and no object to hide, so a pickable
                        // with respawn 0 and no hide object reports permanent true.
                        rows.Add(new
                        {
                            name,
                            found = prefab != null,
                            pickable = pickable != null,
                            respawn = pickable != null ? pickable.m_respawnTimeMinutes : -1,
                            hides = pickable != null && pickable.m_hideWhenPicked != null,
                            permanent = pickable != null && pickable.m_respawnTimeMinutes <= 0f
                                        && pickable.m_hideWhenPicked == null,
                            item = pickable != null && pickable.m_itemPrefab != null
                                ? pickable.m_itemPrefab.name : null,
                            due = pick.Contains(name.GetStableHashCode()),
                            waitMin = pick.Contains(name.GetStableHashCode())
                                ? ResourceRefresh.WaitMinutes(name.GetStableHashCode()) : -1.0
                        });
                    }
                    result = new { rows = rows.ToArray(), enabled = ResourceRefresh.Enabled };
                    return true;
                }
                // Each name is a prefix matched case-insensitively against every location's prefab
                // name, so one prefix can yield several rows.
                case "reset_locations":
                {
                    if (ZoneSystem.instance == null) throw new InvalidOperationException("no world yet");
                    var rows = new List<object>();
                    foreach (var prefix in (args["names"] as JArray ?? new JArray()).Select(t => (string)t))
                    {
                        var found = ZoneSystem.instance.m_locations
                            .Where(l => l.m_prefabName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        foreach (var loc in found)
                        {
                            // Counts the entries in m_locationInstances whose m_location is this
                            // same location object.
                            var loaded = ZoneSystem.instance.m_locationInstances.Values
                                .Count(li => li.m_location == loc);
                            // Falls back to m_prefabName, then to an empty string, when the
                            // prefab's name is null.
                            var name = loc.m_prefab.name ?? loc.m_prefabName ?? "";
                            // The reason from Resettable is reported only when the location is not
                            // resettable.
                            var ok = LocationReset.Resettable(loc, out var why);
                            rows.Add(new
                            {
                                prefix,
                                prefab = name,
                                biome = loc.m_biome.ToString(),
                                resettable = ok,
                                reason = ok ? null : why,
                                hours = LocationReset.HoursFor(name),
                                live = loaded
                            });
                        }
                        // A prefix that matches nothing still gets a row, so the caller can tell a
                        // misspelt name from an empty result.
                        if (found.Count == 0)
                            rows.Add(new { prefix, prefab = (string)null, biome = (string)null, resettable = false,
                                reason = "no such location in this game", hours = 0f, live = 0 });
                    }
                    result = new { rows = rows.ToArray() };
                    return true;
                }
                // "creature" is required; an unknown prefab still answers with found false. drops
                // is null when there is no CharacterDrop, and drop entries with no prefab are
                // skipped.
                case "reset_drops":
                {
                    if (ZNetScene.instance == null) throw new InvalidOperationException("no world yet");
                    var name = (string)args["creature"] ?? throw new ArgumentException("creature");
                    var prefab = ZNetScene.instance.GetPrefab(name);
                    var c = prefab != null ? prefab.GetComponent<Character>() : null;
                    var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                    result = new
                    {
                        name,
                        found = prefab != null,
                        boss = c != null && c.m_boss,
                        shares = c != null && ValheimMMO.Loot.PersonalLootPatches.SharesDrops(c),
                        drops = drop == null ? null : drop.m_drops
                            .Where(d => d.m_prefab != null)
                            .Select(d => new
                            {
                                item = d.m_prefab.name,
                                chance = d.m_chance,
                                min = d.m_amountMin,
                                max = d.m_amountMax,
                                onePerPlayer = d.m_onePerPlayer
                            })
                            .ToArray()
                    };
                    return true;
                }
                case "reset_chest_rules":
                {
                    // The per-character key chests: listed by name, and refilled only once.
                    var checks = new List<object>();
                    // Equals on boxed values compares the bools by value, so each check records
                    // whether got matches want.
                    void Check(string name, object got, object want)
                        => checks.Add(new { name, ok = Equals(got, want) });
                    Check("a new character is not claimed",
                        PersonalChests.Claimed("", 7L), false);
                    // AddClaim returns a new claim string; the checks that follow all read from
                    // this one string.
                    var claimed = PersonalChests.AddClaim("", 7L);
                    Check("a claim is remembered", PersonalChests.Claimed(claimed, 7L), true);
                    Check("another character has none", PersonalChests.Claimed(claimed, 8L), false);
                    // Adding an id that is already present must give back an identical string, not
                    // a duplicate entry.
                    Check("the same character is added once",
                        PersonalChests.AddClaim(claimed, 7L) == claimed, true);
                    // The three ShouldRefill checks expect a refill only when the chest is empty
                    // and the character is not in the claims.
                    Check("an empty chest is refilled for a new character",
                        PersonalChests.ShouldRefill(claimed, 8L, false), true);
                    Check("a chest that still holds its items is not refilled",
                        PersonalChests.ShouldRefill(claimed, 8L, true), false);
                    Check("a character who took their share is not refilled",
                        PersonalChests.ShouldRefill(claimed, 7L, false), false);
                    // Bounded: past the cap the oldest are forgotten, and a forgotten id is not
                    // claimed, so a much-played world cannot grow its ZDO without limit.
                    var filled = "";
                    // Adds ids 1 to 425; with a cap of 400, the check below expects ids 1 to 25
                    // dropped, 400 comma-separated entries left, and 425 still claimed.
                    for (long n = 1; n <= 425; n++) filled = PersonalChests.AddClaim(filled, n);
                    Check("the claims are capped, the oldest go",
                        filled.Split(',').Length == 400 && !PersonalChests.Claimed(filled, 1L)
                        && PersonalChests.Claimed(filled, 425L), true);
                    // Listed by their key-chest names: the Hildir ones next to the main world's two.
                    Check("the Hildir key chests are listed",
                        PersonalChests.Listed("TreasureChest_forestcrypt_hildir")
                        && PersonalChests.Listed("TreasureChest_plainsfortress_hildir"), true);
                    Check("an ordinary chest is not",
                        PersonalChests.Listed("TreasureChest_forestcrypt"), false);
                    // The checks are anonymous objects held as object, so "ok" is read back by
                    // reflection to compute the overall result.
                    result = new { checks = checks.ToArray(),
                        ok = checks.All(c => (bool)c.GetType().GetProperty("ok").GetValue(c)) };
                    return true;
                }
                case "reset_chest_state":
                {
                    // Find the nearest chest in range, then read its state.
                    var at = new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f);
                    // Search radius defaults to 30. The distance is 3D against y = 0, so a chest
                    // 25 units up directly above the point is 25 away. A chest 25 up and 20 to the
                    // side is about 32 away, out of range.
                    var r = (float?)args["r"] ?? 30f;
                    // Scans every loaded Container and keeps the nearest one inside the radius;
                    // with none in range, the reply is found false.
                    var c = Object.FindObjectsOfType<Container>()
                        .Where(k => Vector3.Distance(k.transform.position, at) <= r)
                        .OrderBy(k => Vector3.Distance(k.transform.position, at))
                        .FirstOrDefault();
                    result = c != null ? PersonalChests.State(c) : (object)new { found = false };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handles the puzzle commands; returns false for anything else so the caller can fall
        /// through.
        /// </summary>
        static bool TryHandlePuzzles(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "puzzle_list":
                {
                    // PuzzleWorld.StepAll runs before the catalog is read for this listing.
                    PuzzleWorld.StepAll();
                    // Per-puzzle "found" is checked only on a client with a local player; on a
                    // server every entry reports false.
                    var client = !TestBridge.IsServer && Player.m_localPlayer != null;
                    result = new
                    {
                        on = PuzzleCatalog.On,
                        count = PuzzleCatalog.All.Count,
                        limits = PuzzleCatalog.Measure(),
                        puzzles = PuzzleCatalog.All
                            .Select(d => (object)new
                            {
                                d.id,
                                found = client && PuzzleClient.Found(Player.m_localPlayer, d.id)
                            })
                            .ToArray(),
                        zones = PuzzleCatalog.Zones
                            .Select(z => new { zone = z, count = PuzzleCatalog.InZone(z).Count() })
                            .ToArray()
                    };
                    return true;
                }
                case "puzzle_limits":
                    result = PuzzleCatalog.Measure();
                    return true;
                case "puzzle_tp":
                {
                    // The stop index defaults to 0, and an unknown puzzle or stop throws rather
                    // than moving the player.
                    var placed = PuzzleWorld.Get((string)args["id"]) ?? throw new ArgumentException("no such puzzle");
                    var stop = placed.Stop((int?)args["stop"] ?? 0) ?? throw new ArgumentException("no such stop");
                    // Lifts the target 0.15 above the stop's stand point. An explicit x and z
                    // override it, and y keeps the stop's height when omitted.
                    var at = stop.Stand + Vector3.up * 0.15f;
                    if (args["x"] != null)
                        at = new Vector3((float)args["x"], args["y"] != null ? (float)args["y"] : at.y, (float)args["z"]);
                    var me = Me;
                    // An unloaded target goes through TeleportTo so the game loads the area. A
                    // loaded one moves the rigidbody and transform directly, and zeroes the
                    // velocity when the body is not kinematic so old momentum does not carry the
                    // player off the spot.
                    if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(at))
                    {
                        me.TeleportTo(at, me.transform.rotation, true);
                    }
                    else
                    {
                        var body = me.GetComponent<Rigidbody>();
                        body.position = at;
                        if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                        me.transform.position = at;
                    }
                    result = new { pos = Pos(at), id = stop.Def.id };
                    return true;
                }
                case "puzzle_touch":
                    // Passes the puzzle id and an index that defaults to 0 straight to RawTouch,
                    // then reports where the player stands.
                    PuzzleClient.RawTouch((string)args["id"], (int?)args["index"] ?? 0);
                    result = new { ok = true, pos = Pos(Me.transform.position) };
                    return true;
                case "puzzle_state":
                    // Each part is filled only where it applies: client state on a client with a
                    // player, server state when PuzzleServer is active, gold 0 with no player.
                    // Achievements are limited to ids starting with "puzzle" (ordinal match).
                    result = new
                    {
                        client = !TestBridge.IsServer && Player.m_localPlayer != null
                            ? PuzzleClient.Describe(Player.m_localPlayer) : null,
                        server = PuzzleServer.Active ? PuzzleServer.State() : null,
                        gold = Player.m_localPlayer != null ? Gold.Get(Player.m_localPlayer) : 0L,
                        legacy = CharacterClient.Legacy && CharacterClient.Active,
                        achievements = Player.m_localPlayer != null
                            ? Achievements.All
                                .Where(a => a.id.StartsWith("puzzle", StringComparison.Ordinal))
                                .Select(a => new
                                {
                                    a.id,
                                    a.count,
                                    a.points,
                                    earned = Achievements.IsEarned(Player.m_localPlayer, a.id)
                                })
                                .ToArray()
                            : null
                    };
                    return true;
                case "puzzle_reset":
                {
                    var player = Me;
                    // Clears the player's puzzle progress, then the recorded client events, then
                    // the player's achievements.
                    PuzzleClient.Reset(player);
                    PuzzleClient.Events.Clear();
                    Achievements.Reset(player);
                    result = new { ok = true };
                    return true;
                }
                case "puzzle_discover":
                    // Reports Found for the same id right after discovery, so the caller sees
                    // whether it took.
                    PuzzleClient.TestDiscover(Me, (string)args["id"]);
                    result = new { found = PuzzleClient.Found(Me, (string)args["id"]) };
                    return true;
                case "puzzle_credit":
                    PuzzleClient.Credit(Me);
                    result = new { ok = true };
                    return true;
                // Knocks pieces off a built course and reports the child count before and after,
                // plus PuzzleBuilder's spawn count for comparison.
                case "puzzle_break":
                {
                    var id = (string)args["id"];
                    var root = PuzzleBuilder.RootOf(id) ?? throw new InvalidOperationException("not built here");
                    var before = root.transform.childCount;
                    // count defaults to 3 and is clamped to the number of children, so GetChild(0)
                    // is never out of range; a negative count removes nothing.
                    var count = Math.Min(before, (int?)args["count"] ?? 3);
                    // Always removes child 0, because DestroyImmediate detaches it at once and the
                    // rest shift down. With 10 children and count 3, after is 7.
                    for (var n = 0; n < count; n++)
                        Object.DestroyImmediate(root.transform.GetChild(0).gameObject);
                    result = new { before, after = root.transform.childCount, spawned = PuzzleBuilder.SpawnCount(id) };
                    return true;
                }
                case "puzzle_throwers":
                    result = PuzzleThrowers.Describe();
                    return true;
                case "puzzle_thrower_throw":
                    // The probe is taken after the throw so it shows the state the throw left.
                    result = new { thrown = PuzzleThrowers.ThrowNow(Me), probe = ThrowProbe() };
                    return true;
                case "puzzle_thrower_hit":
                    // A given dx/dz sets a flat direction on the ground plane; otherwise the
                    // player's facing is used.
                    PuzzleThrowers.Hit(Me, args["dx"] != null
                        ? new Vector3((float)args["dx"], 0f, (float)args["dz"])
                        : Me.transform.forward);
                    result = new { probe = ThrowProbe() };
                    return true;
                case "puzzle_thrower_probe":
                    result = ThrowProbe();
                    return true;
                case "puzzle_fall_spot":
                {
                    // FallSpot may find no spot, which is reported as found false instead of
                    // coordinates.
                    var spot = PuzzleThrowers.FallSpot(
                        PuzzleWorld.Get((string)args["id"]) ?? throw new ArgumentException("no such puzzle"));
                    result = spot.HasValue
                        ? (object)new { found = true, x = spot.Value.x, y = spot.Value.y, z = spot.Value.z }
                        : new { found = false };
                    return true;
                }
                case "puzzle_throwers_quiet":
                    // Omitting "on" turns quiet mode on; the flag stays set until changed again.
                    PuzzleThrowers.TestQuiet = (bool?)args["on"] ?? true;
                    result = new { quiet = PuzzleThrowers.TestQuiet };
                    return true;
                case "puzzle_throwers_end":
                    // Ends the throwers, optionally clears their event log, then describes what is
                    // left.
                    PuzzleThrowers.End("test");
                    if ((bool?)args["clear"] ?? false)
                        PuzzleThrowers.Events.Clear();
                    result = PuzzleThrowers.Describe();
                    return true;
                case "puzzle_server_relax":
                    PuzzleServer.TestRelax = (bool?)args["on"] ?? true;
                    result = new { relax = PuzzleServer.TestRelax };
                    return true;
                case "puzzle_server_age":
                    result = new
                    {
                        ok = PuzzleServer.AgeRun((string)args["name"] ?? FirstPlayerName(),
                            (float?)args["seconds"] ?? 1000f)
                    };
                    return true;
                case "puzzle_server_forget":
                    PuzzleServer.ForgetDone((string)args["name"] ?? FirstPlayerName());
                    result = new { ok = true };
                    return true;
                case "puzzle_server_sweep":
                {
                    // Counters are snapshotted so the reply gives only what this sweep cleared and
                    // removed, not totals from earlier sweeps.
                    var cleared = PuzzleServer.Cleared;
                    var removed = PuzzleServer.Removed;
                    foreach (var placed in PuzzleWorld.All)
                        if (placed.Ok) PuzzleServer.Sweep(placed);
                    result = new
                    {
                        cleared = PuzzleServer.Cleared - cleared,
                        removed = PuzzleServer.Removed - removed
                    };
                    return true;
                }
                case "puzzle_server_vehicle":
                {
                    // Uses the first course placed without error; with none, the command throws.
                    var course = PuzzleWorld.All.FirstOrDefault(x => x.Ok)
                                 ?? throw new InvalidOperationException("no course placed");
                    // Creates a persistent ZDO at the course anchor, offset by dx along x and one
                    // unit up, with the prefab hash and a creator set.
                    ZDO Make(string prefab, float dx)
                    {
                        var zdo = ZDOMan.instance.CreateNewZDO(course.Anchor + new Vector3(dx, 1f, 0f),
                            prefab.GetStableHashCode());
                        zdo.SetPrefab(prefab.GetStableHashCode());
                        zdo.Persistent = true;
                        zdo.Set(ZDOVars.s_creator, 12345L);
                        return zdo;
                    }
                    var cart = Make("Cart", 1f);
                    var before = PuzzleServer.Removed;
                    PuzzleServer.Sweep(course);
                    // The cart counts as kept if the sweep removed nothing. The pole counts as
                    // removed if the next sweep raised Removed by exactly one.
                    var cartKept = PuzzleServer.Removed == before;
                    Make("wood_pole2", -1f);
                    before = PuzzleServer.Removed;
                    PuzzleServer.Sweep(course);
                    var poleRemoved = PuzzleServer.Removed == before + 1;
                    // Only a cart the sweep left behind still exists; ownership is taken to this
                    // session before it is destroyed.
                    if (cartKept)
                    {
                        cart.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(cart);
                    }
                    result = new { id = course.Def.id, cartKept, poleRemoved };
                    return true;
                }
                case "puzzle_is_veg":
                    // Reports a prefab as vegetation when it has a Pickable or TreeBase, listing
                    // all its component type names; an unknown prefab gives veg false and an empty
                    // list.
                    result = ((JArray)args["prefabs"])
                        .Select(t =>
                        {
                            var name = (string)t;
                            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                            var components = prefab != null
                                ? prefab.GetComponents<Component>().Select(k => k.GetType().Name).ToArray()
                                : new string[0];
                            return new
                            {
                                name,
                                veg = prefab != null && (prefab.GetComponent<Pickable>() != null
                                                         || prefab.GetComponent<TreeBase>() != null),
                                components
                            };
                        })
                        .ToArray();
                    return true;
                case "puzzle_quests":
                    // Lists every quest with at least one "puzzle" objective, and marks each
                    // target the catalog does not know as known false.
                    result = QuestManager.Db.quests
                        .Where(q => q.objectives.Any(o => o.type == "puzzle"))
                        .Select(q => new
                        {
                            q.id,
                            q.npc,
                            q.minLevel,
                            requires = q.requires.ToArray(),
                            puzzles = q.objectives
                                .Where(o => o.type == "puzzle")
                                .Select(o => new { o.target, known = PuzzleCatalog.Get(o.target) != null })
                                .ToArray()
                        })
                        .ToArray();
                    return true;
                // Unknown commands return false with result still null, so other handlers can be
                // tried.
                default:
                    return false;
            }
        }
    }
}
