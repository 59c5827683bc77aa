/*
 * Test command handlers for the quick-win features, each run on the local player (Me) and answered
 * with a small anonymous object that the caller serialises. TryHandleQuickWins passes the command
 * to TryHandleQol first, then switches on the command name, reads optional arguments from the
 * JObject with defaults, and calls into the feature classes (toasts, combat and logout rules, hit
 * tags, hearthstone, lore, item stands, roads, furnaces, ground cleanup). Most cases either read a
 * feature's state or force one action and then report state. The helpers at the end round
 * positions, find the nearest smelter and stage a ground-cleanup sweep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.QuickWins;
using ValheimMMO.Server;
using ValheimMMO.Stats;
using ValheimMMO.Territory;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.WowHud;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true and sets result when cmd belongs to this group, or false with result null
        /// so the caller can try other handlers. Argument casts such as (float?) yield null when a
        /// key is missing, which the ?? defaults then replace; a non-nullable cast on a missing key
        /// throws instead.
        /// </summary>
        private static bool TryHandleQuickWins(string cmd, JObject args, out object result)
        {
            result = null;
            // QoL commands are matched before the quick-win names, so a name handled there never
            // reaches the switch below.
            if (TryHandleQol(cmd, args, out result)) return true;
            switch (cmd)
            {
                case "ach_toast":
                {
                    AchievementToast.Test((string)args["id"]);
                    result = AchievementToast.State();
                    return true;
                }
                case "perf_overlay":
                {
                    // The overlay is only switched when "on" is supplied; otherwise the command
                    // just reports its current state.
                    if (args["on"] != null) PerfOverlay.Set((bool)args["on"]);
                    result = PerfOverlay.State();
                    return true;
                }
                case "ach_toast_state":
                {
                    result = AchievementToast.State();
                    return true;
                }
                case "qw_combat":
                {
                    // With no "seconds" argument the forced combat window lasts 10 s; a value of 0
                    // or less ends the fight, and any positive value marks one.
                    float seconds = (float?)args["seconds"] ?? 10f;
                    Hearthstone.TestCombatUntil = UnityEngine.Time.time + seconds;
                    if (seconds <= 0f) LogoutGuard.EndFight(); else LogoutGuard.MarkFight();
                    result = new { inCombat = Hearthstone.InCombat(Me, out string why), reason = why };
                    return true;
                }
                case "qw_fight_rules":
                {
                    // Ending any fight first means the closing InCombat check reflects only what
                    // happens during these four probes.
                    LogoutGuard.EndFight();
                    // Picks the first living character other than the player, in whatever order
                    // Unity returns them; it can be null when none is loaded.
                    var nearby = UnityEngine.Object.FindObjectsOfType<Character>()
                        .FirstOrDefault(c => c != Me && !c.IsDead());
                    // The four probes vary attacker and target: player on the nearby character,
                    // nearby character on the player, no attacker, and the player hitting itself.
                    bool wasPlayer = LogoutGuard.IsFightHit(Me, nearby, Me);
                    bool wasMelee = LogoutGuard.IsFightHit(nearby, Me, Me);
                    bool wasUnowned = LogoutGuard.IsFightHit(null, Me, Me);
                    bool wasSelf = LogoutGuard.IsFightHit(Me, Me, Me);
                    result = new
                    {
                        nearCharacter = nearby != null,
                        hitByCharacter = wasPlayer,
                        hitByMeleeFromCharacter = wasMelee,
                        hitByAnonymous = wasUnowned,
                        selfHit = wasSelf,
                        fightArms = LogoutGuard.InCombat(Me, out _, false),
                    };
                    return true;
                }
                case "hit_tag":
                {
                    Character target = FindCreature(args, out _);
                    var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = Vector3.forward };
                    // Damage type defaults to "slash" and amount to 50 when not given.
                    SetHitDamage(ref hit.m_damage, (string)args["type"] ?? "slash", (float?)args["damage"] ?? 50f);
                    hit.SetAttacker(Me);
                    // The level-gap factor is 1 unless "targetLevel" is given; it feeds only the
                    // dry-run branch below, not the real hit.
                    float gap = args["targetLevel"] == null
                        ? 1f
                        : StatCalculator.LevelGapDamage(LevelSync.CombatLevel(Me), (int)args["targetLevel"]);
                    if ((bool?)args["real"] == true)
                    {
                        // Snapshotting Shown and resetting LastTag means the reply shows "(no
                        // hit)" and a count of 0 if the damage call shows no tag, rather than a
                        // tag from an earlier hit.
                        int shownBefore = HitTags.Shown;
                        HitTags.LastTag = "(no hit)";
                        target.Damage(hit);
                        result = new { tag = HitTags.LastTag, shown = HitTags.Shown - shownBefore, level = LevelSync.CombatLevel(Me) };
                    }
                    else
                    {
                        // Dry run: nothing is damaged; each factor the hit-tag logic would
                        // consider is computed separately and rounded to two decimals.
                        result = new
                        {
                            reason = HitTags.Reason(target, hit, gap),
                            level = LevelSync.CombatLevel(Me),
                            gap = Math.Round((double)gap, 2),
                            modifier = Math.Round((double)HitTags.ModifierFactor(target, hit), 2),
                            shield = Math.Round((double)HitTags.ShieldSoak(target, hit), 2),
                            armor = Math.Round((double)HitTags.ArmorCut(target, hit), 2),
                            tagsOn = HitTags.On,
                        };
                    }
                    return true;
                }
                case "chest_similar":
                {
                    // Run gets true for every mode except exactly "take", including when "mode" is
                    // absent.
                    result = new { outcome = ChestSimilar.Run((string)args["mode"] != "take"), last = ChestSimilar.Last };
                    return true;
                }
                case "chest_similar_state":
                {
                    result = ChestSimilar.State();
                    return true;
                }

                case "qw_hearth_state":
                {
                    object hearth = Hearthstone.ClientState();
                    object at = Pos(Me.transform.position);
                    // Reports the id of the nearest camp within 80 m, or null when none is that
                    // close.
                    Camps.Camp camp = Camps.NearestCamp(Me.transform.position, 80f);
                    result = new { hearth, at, camp = camp?.Id };
                    return true;
                }
                case "qw_hearth_hello":
                {
                    Hearthstone.Rehello();
                    result = new { claimed = true };
                    return true;
                }
                case "qw_hearth_can":
                {
                    Vector3 at = Me.transform.position;
                    // Only the height can be overridden, so a refusal can be checked at another
                    // altitude over the same spot.
                    if (args["y"] != null) at.y = (float)args["y"];
                    result = new { refusal = Hearthstone.CanUse(Me, at) };
                    return true;
                }
                case "qw_hearth_use":
                {
                    // Only an explicit false skips the cast and calls RawUse; a missing "cast"
                    // goes through Use, which returns a refusal string and the cast state.
                    if ((bool?)args["cast"] == false)
                    {
                        Hearthstone.RawUse();
                        result = new { ok = true };
                    }
                    else
                    {
                        string refusal = Hearthstone.Use();
                        result = new
                        {
                            refusal,
                            castingNow = Hearthstone.CastingNow,
                            ability = AbilityRunner.Casting?.Ability.Name,
                        };
                    }
                    return true;
                }
                case "qw_hearth_bind":
                {
                    Hearthstone.BindHere((string)args["camp"] ?? "starter");
                    result = new { ok = true };
                    return true;
                }
                case "qw_hearth_hurt":
                {
                    // A bare hit with only raw damage (default 1) at the player's centre, used to
                    // hurt the player directly.
                    var hit = new HitData();
                    hit.m_damage.m_damage = (float?)args["damage"] ?? 1f;
                    hit.m_point = Me.GetCenterPoint();
                    Me.Damage(hit);
                    result = new { health = Me.GetHealth() };
                    return true;
                }
                case "qw_hearth_bindbed":
                {
                    // The ZDO id is given as "userId:index"; the default "0:0" parses to a zero
                    // id, and text without a colon or with non-numbers throws from Split indexing
                    // or Parse.
                    string[] parts = ((string)args["zdo"] ?? "0:0").Split(':');
                    Hearthstone.BindBed(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
                    result = new { ok = true };
                    return true;
                }
                case "qw_hearth_bed":
                {
                    string op = (string)args["op"] ?? "bed";
                    // X and Z default to 0; Y starts at 0 and is only replaced by ground height on
                    // the bed path.
                    Vector3 at = new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f);
                    if (op == "destroy")
                    {
                        // Here "zdo" is required; a missing value throws on Split.
                        string[] parts = ((string)args["zdo"]).Split(':');
                        ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
                        if (zdo != null)
                        {
                            // This peer takes ownership before destroying the ZDO; an id that
                            // resolves to nothing is reported as destroyed = false.
                            zdo.SetOwner(ZDOMan.GetSessionID());
                            ZDOMan.instance.DestroyZDO(zdo);
                        }
                        result = new { destroyed = zdo != null };
                        return true;
                    }
                    if (op == "ward" || op == "stranger")
                    {
                        // Wards and stranger wards are placed at y = 0 from the x/z arguments and
                        // tagged with "mmo_test_piece" so they can be recognised as test
                        // placements.
                        ZDO ward = op == "ward"
                            ? TerritoryServer.TestPlace((string)args["name"], at)
                            : TerritoryServer.TestPlaceStranger("Test Stranger", at);
                        ward.Set(ZDOVars.s_enabled, true);
                        ward.Set("mmo_test_piece", true);
                        result = new { zdo = ward.m_uid.ToString() };
                        return true;
                    }
                    // The default op "bed" needs a known character name; the bed owner is that
                    // character's player id unless "ownerId" overrides it.
                    CharacterServer.Record record = CharacterServer.ByName((string)args["name"]);
                    if (record == null) throw new ArgumentException("no such character");
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    ZDO bed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), at, Quaternion.identity)
                        .GetComponent<ZNetView>().GetZDO();
                    bed.Set(ZDOVars.s_owner, (long?)args["ownerId"] ?? record.PlayerId);
                    bed.Set(ZDOVars.s_ownerName, record.Name);
                    result = new { zdo = bed.m_uid.ToString(), playerId = record.PlayerId };
                    return true;
                }
                case "qw_hearth_server":
                {
                    string name = (string)args["name"] ?? FirstPlayerName();
                    // Either "reset" set to true or a "usedAgo" value turns this into an admin
                    // reset; otherwise it only reads the server-side state.
                    if ((bool?)args["reset"] == true || args["usedAgo"] != null)
                        result = Hearthstone.AdminReset(name, (long?)args["usedAgo"]);
                    else
                        result = Hearthstone.ServerState(name);
                    return true;
                }
                case "qw_hearth_place":
                {
                    result = new { refusal = Hearthstone.PlaceRefusal((string)args["name"], new Vector3(
                        (float?)args["x"] ?? 0f, (float?)args["y"] ?? 0f, (float?)args["z"] ?? 0f)) };
                    return true;
                }
                case "qw_lore_read":
                {
                    if ((bool?)args["stone"] == true)
                    {
                        // Finds rune stones within the claim radius of the player and interacts
                        // with the closest, comparing squared distances.
                        var stone = UnityEngine.Object.FindObjectsByType<RuneStone>(FindObjectsSortMode.None)
                            .Where(s => (s.transform.position - Me.transform.position).magnitude <= LoreRewards.ClaimRadius)
                            .OrderBy(s => (s.transform.position - Me.transform.position).sqrMagnitude)
                            .FirstOrDefault();
                        if (stone == null) throw new InvalidOperationException("no rune stone within 10 m");
                        stone.Interact(Me, false, false);
                        result = new { prefab = Utils.GetPrefabName(stone.gameObject) };
                    }
                    else if ((bool?)args["raw"] == true)
                    {
                        // Both the raw and the normal claim prefix ids with "test:", so test
                        // claims use their own id space; "raw" skips OnRead and returns no claim
                        // result.
                        LoreRewards.RawClaim("test:" + ((string)args["id"] ?? "lore"),
                            (string)args["title"] ?? "Test lore", Me.transform.position);
                        result = new { ok = true };
                    }
                    else
                        result = new { claimed = LoreRewards.OnRead(
                            "test:" + ((string)args["id"] ?? "lore"),
                            (string)args["title"] ?? "Test lore", Me.transform.position) };
                    return true;
                }
                case "qw_lore_state":
                {
                    var d = ProgressionData.Get(Me);
                    result = new { lore = LoreRewards.ClientState(), level = d.Level, xp = d.Xp,
                                   needed = LoreRewards.XpFor(d.Level) };
                    return true;
                }
                case "qw_lore_forget":
                {
                    LoreRewards.ForgetAsked();
                    result = new { cleared = true };
                    return true;
                }
                case "qw_lore_fake":
                {
                    // Adds a fake rune-stone lore object or clears them all; "x" and "z" have no
                    // default here, so they must be given when adding.
                    if ((bool?)args["clear"] == true)
                        LoreRewards.TestObjects.Clear();
                    else
                        LoreRewards.TestObjects.Add(new LoreRewards.LoreObject
                        {
                            Kind = "runestone",
                            Id = "test:" + (string)args["id"],
                            Title = (string)args["title"] ?? "Test lore",
                            Position = new Vector3((float)args["x"], (float?)args["y"] ?? 0f, (float)args["z"]),
                        });
                    result = new { count = LoreRewards.TestObjects.Count };
                    return true;
                }
                case "qw_lore_server":
                {
                    string name = (string)args["name"] ?? FirstPlayerName();
                    if ((bool?)args["reset"] == true)
                        result = LoreRewards.AdminReset(name);
                    else
                        result = LoreRewards.ServerState(name);
                    return true;
                }
                case "stand_picker":
                {
                    // The op defaults to "state"; any op other than "open" or "close" just reports
                    // whether the picker is open.
                    string op = (string)args["do"] ?? "state";
                    if (op == "open")
                    {
                        // An item stand is a real prefab with an interaction - so the picker is reachable without
                        // a hand-placed one.
                        var prefab = ZNetScene.instance.GetPrefab((string)args["prefab"] ?? "itemstand");
                        if (prefab == null) throw new InvalidOperationException("no itemstand prefab");
                        // The stand is spawned 2 m in front of the player at ground height and
                        // credited to the player so the interaction behaves as on the player's own
                        // piece.
                        Vector3 at = Me.transform.position + Me.transform.forward * 2f;
                        at.y = ZoneSystem.instance.GetGroundHeight(at);
                        var stand = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                        stand.GetComponent<Piece>()?.SetCreator(Me.GetPlayerID(), default);
                        var item = stand.GetComponent<ItemStand>();

                        // The creator is read from the override view when one is set, else the
                        // stand's own view; -1 means no valid view was found.
                        var nview = item.m_netViewOverride != null ? item.m_netViewOverride : item.GetComponent<ZNetView>();
                        bool clicked = item.Interact(Me, false, false);
                        result = new {
                            open = StandPicker.IsOpen,
                            clicked,
                            canBeRemoved = item.m_canBeRemoved,
                            guardian = item.m_guardianPower != null,
                            supported = item.m_supportedItems.Count,
                            creatorKnown = nview != null && nview.IsValid(),
                            creator = nview != null && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : -1L,
                            asPlayer = Me.GetPlayerID(),
                        };
                        return true;
                    }
                    if (op == "close") StandPicker.Close();
                    result = new { open = StandPicker.IsOpen };
                    return true;
                }
                case "qw_road_state":
                {
                    result = RoadSpeed.State(Me);
                    return true;
                }
                case "qw_road_points":
                {
                    string camp = (string)args["camp"] ?? "starter";
                    // TestPoints returns two camp positions, and each is checked separately
                    // against the road test.
                    bool found = RoadSpeed.TestPoints(camp, out Vector3 mage, out Vector3 lamp);
                    result = new {
                        found, mage = Pos(mage), lamp = Pos(lamp),
                        mageOnRoad = RoadSpeed.OnRoad(mage), lampOnRoad = RoadSpeed.OnRoad(lamp),
                    };
                    return true;
                }
                case "furnace_state": { result = FurnaceState(args); return true; }
                case "furnace_open":
                {
                    // Searches 6 m around the player unless "range" is given; the block reason is
                    // still reported when no smelter is found.
                    Smelter near = NearestSmelter((float?)args["range"] ?? 6f);
                    bool open = near != null && FurnaceWindow.Open(near);
                    result = new { found = near != null, open, why = FurnaceWindow.Block(near, Me) };
                    return true;
                }
                case "furnace_close":
                {
                    FurnaceWindow.Close();
                    result = new { open = FurnaceWindow.IsOpen };
                    return true;
                }
                case "furnace_toggle":
                {
                    // The furnace open in the window is used first, with the nearest smelter as
                    // the fallback; "allowed" counts only when it is literally true.
                    Smelter furnace = FurnaceWindow.Station ?? NearestSmelter((float?)args["range"] ?? 6f);
                    if (furnace == null) throw new InvalidOperationException("no smelter near");
                    FurnaceWindow.SetAllowed(furnace, (string)args["id"], (bool?)args["allowed"] == true);
                    result = FurnaceState(args);
                    return true;
                }
                case "furnace_add":
                {
                    Smelter furnace = FurnaceWindow.Station ?? NearestSmelter((float?)args["range"] ?? 6f);
                    if (furnace == null) throw new InvalidOperationException("no smelter near");
                    result = new
                    {
                        id = FurnaceWindow.AddAllowed(furnace, Me, out int addedOre, out int addedFuel),
                        addedFuel,
                        addedOre,
                    };
                    return true;
                }
                case "furnace_take":
                {
                    Smelter furnace = FurnaceWindow.Station ?? NearestSmelter((float?)args["range"] ?? 6f);
                    // Unlike toggle and add, a missing furnace is reported as took = false instead
                    // of throwing.
                    result = new { took = furnace != null && FurnaceWindow.TakeOutput(furnace, Me) };
                    return true;
                }
                case "qw_cleanup_state":
                {
                    result = GroundCleanup.State();
                    return true;
                }
                case "qw_cleanup_test":
                {
                    result = CleanupTest(args);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rounds each axis to one decimal for compact replies, so 12.345 becomes 12.3.
        /// </summary>
        private static object Pos(Vector3 v) =>
            new { x = Math.Round((double)v.x, 1), y = Math.Round((double)v.y, 1), z = Math.Round((double)v.z, 1) };

        /// <summary>
        /// Builds a controlled case for the ground cleanup: spawns one Wood drop, backdates it,
        /// optionally builds a wall nearby, asks whether it would be kept, sweeps only that drop
        /// under a forced maximum age, and then removes what it made.
        /// </summary>
        private static object CleanupTest(JObject args)
        {
            // Cleanup acts on network objects, so it refuses to run unless this instance is the
            // server or host.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                throw new InvalidOperationException("cleanup: run this on the server (or the host)");
            // Defaults give a drop 120 s old against a 60 s limit, so without overrides the drop
            // is older than the limit.
            float x = (float?)args["x"] ?? 0f, z = (float?)args["z"] ?? 0f;
            float age = (float?)args["age"] ?? 120f;
            float maxAge = (float?)args["maxAge"] ?? 60f;
            bool build = (bool?)args["build"] == true;

            // The drop is spawned 0.6 m above terrain height from the world generator.
            float gy = WorldGenerator.instance.GetHeight(x, z);
            var drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"),
                new Vector3(x, gy + 0.6f, z), Quaternion.identity);
            var item = drop.GetComponent<ItemDrop>();
            var nv = drop.GetComponent<ZNetView>();
            // Age it by rewriting its own timestamp.
            nv.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks - (long)(age * 10_000_000L));

            GameObject structure = null;
            if (build)
            {
                // The wall stands 10 m along +x from the drop so the sweep can be tested with a
                // player-built structure nearby.
                structure = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"),
                    new Vector3(x + 10f, WorldGenerator.instance.GetHeight(x + 10f, z), z), Quaternion.identity);
                structure.GetComponent<Piece>().SetCreator(424242L, Splatform.PlatformUserID.None);
            }

            // The keep verdict is taken with the given maxAge before the sweep, so it reflects the
            // drop as it was spawned.
            string keep = GroundCleanup.Keep(item, ZNet.instance.GetTime(), maxAge);
            float before = GroundCleanup.TestMaxAgeSeconds;
            // The override is restored in finally, so a throwing Sweep cannot leave the test limit
            // in place for later sweeps.
            GroundCleanup.TestMaxAgeSeconds = maxAge;
            int cleared;
            try { cleared = GroundCleanup.Sweep(new List<ItemDrop> { item }); }
            finally { GroundCleanup.TestMaxAgeSeconds = before; }
            // survived is true when the drop's view is still valid with a ZDO after the sweep;
            // such a drop is then destroyed here so the test leaves nothing behind.
            bool gone = nv != null && nv.IsValid() && nv.GetZDO() != null;
            if (gone) nv.Destroy();
            if (structure != null)
            {
                // A networked wall goes through its view; otherwise the GameObject is destroyed
                // locally.
                var snv = structure.GetComponent<ZNetView>();
                if (snv != null && snv.IsValid()) snv.Destroy();
                else UnityEngine.Object.Destroy(structure);
            }
            return new { cleared, survived = gone, keep, built = build, ageSeconds = age, maxAge };
        }

        /// <summary>The nearest smelter within range of the player.</summary>
        private static Smelter NearestSmelter(float range)
        {
            // Works in squared distances to avoid square roots; starting from range squared means
            // only smelters strictly inside range can win, and null comes back when none do.
            Smelter best = null;
            float bd = range * range;
            foreach (var s in UnityEngine.Object.FindObjectsOfType<Smelter>())
            {
                float d = (s.transform.position - Me.transform.position).sqrMagnitude;
                if (d < bd)
                {
                    bd = d;
                    best = s;
                }
            }
            return best;
        }
    }
}
