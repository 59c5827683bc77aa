using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// <summary>
    /// This returns true when cmd is one of the progression commands. result starts as null and
    /// keeps that value for commands that produce no object.
    /// </summary>
    private static bool TryHandleProgression(string cmd, JObject args, out object? result)
    {
        result = null;
        switch (cmd)
        {
            // Which frontier zones are open, and what
            // `ask` would say at given points. Answered in one command
            // so a test can add and forget coordinates.
            // On the server --
            // that is what a server QA script runs. A command's scope
            // is the process it ran in, so `zones` on a pure dedicated
            // server answered about the local OpenZones, which is empty
            // there, and every zone read as enterable.
            case "zones":
                // Only a server with no local player forwards the query to the admin API. A listen
                // server that also has a local player falls through and answers from its own
                // OpenZones.
                if (ZNet.instance != null && ZNet.instance.IsServer()
                    && Player.m_localPlayer == null)
                {
                    result = Server.AdminApi.ZonesSet(args);
                    return true;
                }
                result = new
                {
                    // The zones the probe has learned so far,
                    // with one still pending -- so QA can wait on the
                    // probe's progress rather than guess at it.
                    zones = Progression.OpenZones.State(),
                    last = Progression.OpenZones.LastClient,
                };
                return true;
            // The client's view of one closed-zone creature.
            // prefab names the kind (real spawning is game-driven, so a
            // test finds one rather than spawning one).
            case "closed_lookup":
            {
                float x = (float?)args["x"] ?? 0f;
                float z = (float?)args["z"] ?? 0f;
                var at = new Vector3(x, 0, z);
                string prefab = (string)args["prefab"] ?? "";
                // The nearest character within 4 units that has the requested prefab is chosen.
                // When none matches, found and locked are both false.
                var character = Character.GetAllCharacters()
                    .Where(c => c != null
                        && Utils.DistanceXZ(c.transform.position, at) < 4f
                        && Utils.GetPrefabName(c.gameObject) == prefab)
                    .OrderBy(c => Utils.DistanceXZ(c.transform.position, at))
                    .FirstOrDefault();
                result = new
                {
                    found = character != null,
                    locked = character != null
                        && World.ClosedZoneCreatures.IsLocked(character),
                };
                return true;
            }
            // Reset the "probe already asked this visit"
            // flag, as closing and reopening the game would.
            case "closed_forget":
                World.ClosedZoneCreatures.TestForget();
                result = new { ok = true };
                return true;
            // The closed creatures the scan found this visit
            // and the open-land ones It left alone.
            case "closed_stats":
                result = World.ClosedZoneCreatures.Stats();
                return true;
            case "closed_point":
            {
                var p = World.ClosedZoneCreatures.TestClosedLandNear(
                    Me.transform.position);
                // Throwing here, rather than returning a null point, means the command fails with
                // a readable message.
                if (p == null)
                {
                    throw new InvalidOperationException(
                        "no closed land within 4 km");
                }
                result = new { x = p.Value.x, y = p.Value.y, z = p.Value.z };
                return true;
            }
            case "closed_kill":
            {
                var p = Me;
                string prefab = (string)args["prefab"] ?? "";
                var near = new List<Character>();
                Character.GetCharactersInRange(p.transform.position, 40f, near);
                var victim = near
                    .Where(c => !c.IsPlayer() && !c.IsDead()
                        && Utils.GetPrefabName(c.gameObject) == prefab)
                    .OrderBy(c => Utils.DistanceXZ(c.transform.position, p.transform.position))
                    .FirstOrDefault()
                    ?? throw new InvalidOperationException(
                        "no living " + prefab + " within 40 m");
                // These four values are captured before Damage runs, so lootCount and outcome are
                // the baseline from before the kill; closed_kill_after reads the same two fields
                // again, and the difference shows what the kill produced.
                bool locked = World.ClosedZoneCreatures.IsLocked(victim);
                var where = victim.transform.position;
                int lootCount = Loot.LootWindow.Entries.Count;
                string outcome = Progression.KillCredit.LastOutcome;
                var hit = new HitData
                {
                    m_point = victim.GetCenterPoint(),
                    m_dir = Vector3.forward,
                };
                // The hit is ten times the creature's maximum health so that a single strike is
                // meant to finish it from full health; for example, a creature with 500 max health
                // takes a 5000-point hit.
                hit.m_damage.m_damage = victim.GetMaxHealth() * 10f;
                // The local player is set as the attacker so the kill is attributed to them rather
                // than arriving with no attacker at all.
                hit.SetAttacker(p);
                victim.Damage(hit);
                result = new
                {
                    wasLocked = locked,
                    lootCount,
                    outcome,
                    at = new[] { where.x, where.z },
                };
                return true;
            }
            case "closed_kill_after":
            {
                // after closed_kill: did anything drop? Counting every
                // ItemDrop in the scene is `testing.md`'s own way of
                // catching drop duplication -- a pile spills into several.
                float x = (float?)args["x"] ?? 0f;
                float z = (float?)args["z"] ?? 0f;
                var p = Me.transform.position;
                int lootCount = Loot.LootWindow.Entries.Count;
                string outcome = Progression.KillCredit.LastOutcome;
                // No sort order is requested because the drops are only counted. The count takes
                // every ItemDrop within 30 units of the given x/z, measured at the player's
                // height.
                int dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(
                    FindObjectsSortMode.None)
                    .Count(d => Utils.DistanceXZ(d.transform.position,
                        new Vector3(x, p.y, z)) < 30f);
                result = new { lootCount, outcome, dropped };
                return true;
            }
            case "closed_mark":
            {
                // What the client does to a
                // foreign closed-zone creature it scans, without loading one.
                // Reads coordinates and whether it would mark, never writes.
                var p = Me;
                string prefab = (string)args["prefab"] ?? "";
                var near = new List<Character>();
                Character.GetCharactersInRange(p.transform.position, 40f, near);
                // Unlike closed_kill, this match has no player or death filter, so the nearest
                // object with that prefab name is used even if it is dead.
                var c = near.Where(x => Utils.GetPrefabName(x.gameObject) == prefab)
                    .OrderBy(x => Utils.DistanceXZ(x.transform.position, p.transform.position))
                    .FirstOrDefault()
                    ?? throw new InvalidOperationException("no " + prefab
                        + " within 40 m");
                // A null mark is turned into an exception, so the caller gets a message instead of
                // a result with no coordinates.
                var mark = World.ClosedZoneCreatures.TestMarkFromClosedZone(c);
                if (mark == null)
                {
                    throw new InvalidOperationException("no closed zone within 4 km");
                }
                result = new
                {
                    at = new[] { mark.Value.x, mark.Value.z },
                    levels = World.ClosedZoneCreatures.Describe(c),
                    // Cross-level hostility, distinct from the
                    // level-range match measured above.
                    hostile = BaseAI.IsEnemy(c, p),
                };
                return true;
            }
            case "closed_creatures":
            {
                // Everything the server sent that is not a player,
                // with how the client sees it.
                var p = Me;
                // The radius defaults to 60 when it is not given.
                float radius = (float?)args["radius"] ?? 60f;
                var near = new List<Character>();
                Character.GetCharactersInRange(p.transform.position, radius, near);
                result = new
                {
                    heldOpenHere = World.ClosedZoneCreatures.OpenAt(p.transform.position),
                    despawned = World.ClosedZoneCreatures.Despawned,
                    creatures = near.Where(c => c != null && !c.IsPlayer()).Select(c =>
                    {
                        return new
                        {
                            prefab = Utils.GetPrefabName(c.gameObject),
                            // Character.m_level doubles as the star index (system.md),
                            // so close reports it as named star, not as a level.
                            stars = c.GetLevel(),
                            level = World.ClosedZoneCreatures.Describe(c),
                            hostile = BaseAI.IsEnemy(c, p),
                        };
                    }).ToArray(),
                };
                return true;
            }
            case "zones_ask":
            {
                // When points is missing or is not an array, asked is empty. Each entry must be an
                // [x, z] pair and is asked at height 0; an entry with fewer than two elements
                // throws.
                var points = args["points"] as JArray;
                result = new
                {
                    count = Progression.OpenZones.Count,
                    camps = World.Camps.All.Select(c => new
                    {
                        id = c.Id,
                        name = c.Name,
                        raid = World.Zones.ForCamp(c.Id)?.Name,
                        open = Progression.OpenZones.IsCampOpen(c.Id),
                    }).ToArray(),
                    asked = points == null
                        ? Array.Empty<object>()
                        : points.Select(t => (object)new
                        {
                            // x and z are read twice, once to echo them back and once to build the
                            // query point.
                            x = (float)t[0],
                            z = (float)t[1],
                            open = Progression.OpenZones.IsOpenAt(
                                new Vector3((float)t[0], 0f, (float)t[1])),
                        }).ToArray(),
                    mayEnter = Progression.OpenZones.MayEnterClosedLand,
                };
                return true;
            }
            // Guarded progression-gating diagnosis. Reads who/what
            // Synced(), which keys this world knows, and what each item/power
            // command would do, so a "this command didn't unlock everything"
            // report can be answered from the server log alone.
            // The multiplayer player state as one object, so a
            // two-account test can check each player without a raw zdo dump.
            case "pg_state":
            {
                var me = Me;
                result = new
                {
                    level = Core.ProgressionData.Get(me).Level,
                    synced = Progression.ProgressionKeys.Synced,
                    known = Progression.ProgressionKeys.Keys.OrderBy(k => k).ToArray(),
                    bosses = me.GetUniqueKeys()
                        .Where(Progression.ProgressionKeys.IsBossKey)
                        .OrderBy(k => k).ToArray(),
                    // World Keys currently in effect. A new "Eikthyr is dead"
                    // client must not mark Bonemass because both used defeated_boss;
                    // that broke the gate before defeated_bonemass existed.
                    worldBosses = ZoneSystem.instance != null
                        ? ZoneSystem.instance.GetGlobalKeys()
                            .Where(Progression.ProgressionKeys.IsBossKey)
                            .OrderBy(k => k).ToArray()
                        : Array.Empty<string>(),
                    // The effective level ranges -- what is
                    // getting throttled or denied right now and what to dial.
                    // Vanishing, dishonoured loot was reported as
                    // nondeterministic without this. Ranges only say what the
                    // band is; grace says how long the KO stays eligible and
                    // what kills it. Also freeTier, gate, party XP and
                    // group quest credit.
                    ranges = new
                    {
                        required = Progression.ProgressionGuard.RequiredLevels.Value,
                        grace = Progression.ProgressionGuard.RequiredLevelGrace.Value,
                        freeTier = Progression.ProgressionGuard.FreeTier.Value,
                        gate = Progression.ProgressionGuard.GateConsumables.Value,
                        partyXpFullGap = Progression.ProgressionGuard.PartyXpFullGap.Value,
                        partyXpLossPerLevel = Progression.ProgressionGuard.PartyXpLossPerLevel.Value,
                        partyQuestMaxGap = Progression.ProgressionGuard.PartyQuestMaxGap.Value,
                        minGroupDamageShare = Progression.ProgressionGuard.MinGroupDamageShare.Value,
                        denyCheated = Progression.ProgressionGuard.NoRewardsFromCheated.Value,
                        tiered = Progression.ProgressionKeys.PerCharacterKeys.Value,
                        holdoverBossKeys = Progression.ProgressionKeys.BossCreditMaxLevelsBelow.Value,
                        // Grace only helps when the earning kind
                        // was recognised -- these say what "earned" costs.
                        minBossShare = Progression.DamageLedger.MinBossPlayerShare.Value,
                        evadeSeconds = Progression.DamageLedger.BossEvadeSeconds.Value,
                    },
                    // The early warning. Cheated is the anticheat's
                    // call; strictCheated is the test flag it answers on.
                    cheated = Progression.ProgressionGuard.TestStrictCheated,
                    has = new[]
                    {
                        "defeated_eikthyr", "defeated_gdking",
                        "defeated_bonemass",
                    }.ToDictionary(k => k, Progression.ProgressionKeys.HasLocal),
                };
                return true;
            }
            // What item_ key(s) does a command map to? With
            // {prefabs:[...]} the union is what a P12 recipe grant coerces to
            // -- clang_axe masks magecle_axe, and every caller can see it.
            case "pg_item":
            {
                // A prefabs array takes precedence, and a single prefab is used only when that
                // array is absent. A missing prefab becomes a null entry, which the filter below
                // drops.
                var names = args["prefabs"] as JArray is { } a
                    ? a.Select(x => (string)x).ToList()
                    : new List<string> { (string)args["prefab"] };
                result = names.Where(n => !string.IsNullOrEmpty(n)).Select(n => new
                {
                    prefab = n,
                    keys = Progression.ProgressionKeys.ItemKeysOf(n),
                    unlockCommand = Progression.ProgressionKeys.TryVanillaAdd(Me, n),
                }).ToArray();
                return true;
            }
            // Party level pressure and who gets quest credit, computed
            // for an arbitrary pair so a test can check both directions without
            // needing two druids online at distinct levels.
            case "pg_party":
            {
                // highest defaults to my, so a call with only my tests an equal-level pair. With
                // neither field, the pair is (1, 1).
                int my = (int?)args["my"] ?? 1;
                int highest = (int?)args["highest"] ?? my;
                result = new
                {
                    factor = Progression.ProgressionGuard.PartyXpFactor(my, highest),
                    credit = Progression.ProgressionGuard.PartyQuestCredit(my, highest),
                };
                return true;
            }
            // What a KO pays. The credit rules need a real close
            // player, not a /spawn mob, so feed the kill record directly.
            case "pg_reward":
            {
                var kill = new Progression.KillInfo
                {
                    Cheated = (bool?)args["cheated"] ?? false,
                    GroupShare = (float?)args["share"] ?? -1f,
                };
                string deny = Progression.ProgressionGuard.DenyRewards(
                    kill, out bool held);
                result = new { deny, held };
                return true;
            }
            // The server's cheat flag source. The anticheat's own
            // ban-command signal needs an external trigger; TEST_STRICT_CHEATED
            // stands in for it the way TEST_FORCE_REQ does for the LevelReq gate.
            case "pg_test":
            {
                // The flag changes only when strictCheated is supplied; without it, the command
                // just reads the current value. A value that cannot convert to bool throws.
                if (args["strictCheated"] != null)
                    Progression.ProgressionGuard.TestStrictCheated
                        = (bool)args["strictCheated"];
                result = new
                {
                    strictCheated = Progression.ProgressionGuard.TestStrictCheated,
                };
                return true;
            }
            // Does this vanilla boss key turn on the *other* player's
            // own ProgressionKeys mirror? A vanilla key (defeated_bonemass) is
            // a player-local string there, not part of the synced relay.
            case "pg_vanilla_key":
            {
                result = new
                {
                    key = (string)args["key"],
                    became = Progression.ProgressionKeys.TryVanillaAdd(
                        Me, (string)args["key"]),
                };
                return true;
            }
            // What the server itself says each named player holds.
            // The player's own log is enough otherwise (keysHere/keysSynced),
            // but this is the check that does not depend on their client
            // having connected cleanly -- so it exercises the same path a
            // recipe gate reads.
            case "pg_keys":
            {
                string name = (string)args["name"];
                result = new
                {
                    server = Progression.ProgressionKeys.ServerActive,
                    name,
                    keys = Progression.ProgressionKeys.KeysOf(name).ToArray(),
                };
                return true;
            }
            case "pg_grant":
            {
                string name = (string)args["name"];
                string key = (string)args["key"];
                // remove defaults to false, which grants the key; true takes it away. The keys are
                // read after Grant, so they show the state after any change.
                bool changed = Progression.ProgressionKeys.Grant(name, key,
                    (bool?)args["remove"] ?? false);
                result = new
                {
                    changed,
                    keys = Progression.ProgressionKeys.KeysOf(name).ToArray(),
                };
                return true;
            }
            // The boss key is frozen by NAME. Feed a prefab name and a
            // level straight into Award() so the freeze is checkable without
            // summoning a boss -- lets us exercise Eikthyr (3) and Bonemass (6).
            case "pg_award":
            {
                // Each field has its own fallback. The boss defaults to $enemy_eikthyr, the level
                // to the boss's own BossLevel, the share to 1, and cheated to false, so an empty
                // call awards a clean full-share kill.
                string boss = (string)args["boss"] ?? "$enemy_eikthyr";
                var down = new Progression.ProgressionKeys.BossDown
                {
                    Key = Progression.ProgressionKeys.KeyOfName(boss),
                    Boss = boss,
                    Level = (int?)args["level"]
                        ?? Progression.ProgressionKeys.BossLevel(boss),
                    PlayerShare = (float?)args["share"] ?? 1f,
                    Cheated = (bool?)args["cheated"] ?? false,
                };
                // A missing names field gives an empty member list; a names value that is present
                // but not an array fails this cast.
                var members = (((JArray)args["names"])
                    ?? new JArray()).Select(x => (string)x).ToList();
                // ToArray forces the enumeration here, before the result leaves the command.
                result = Progression.ProgressionKeys
                    .Award(ZNet.GetUID(), down, true, members).ToArray();
                return true;
            }
            // "A character that was offline when it died is owed its
            // credit when it next enters the world". Pins the save rule with no
            // world: the saved credit must beat the recomputation in either
            // direction, or a boss dying while offline is lost on reconnect.
            case "pg_savecheck":
            {
                // A missing before or now becomes an empty object, which Sum turns into a level 1
                // summary with empty lists.
                var saved = Sum(args["before"] ?? new JObject());
                var now = Sum(args["now"] ?? new JObject());
                // The power is read separately because Sum never reads it. If now is absent, the
                // null-conditional yields null, and the power becomes "".
                now.GuardianPower = (string)args["now"]?["power"] ?? "";
                // A missing name leaves this null, and then repin is null without ProgressionGates
                // being asked.
                string name = (string)args["name"];
                result = new
                {
                    save = Progression.ProgressionGuard.CheckSave(saved, now),
                    // The keys live in character.fch, so a death_item
                    // dl# written before the world knew the player's name
                    // is re-pinned here by the server itself. For an
                    // offline player the dropping summary is read here as the
                    // item shows; null when there is nothing to repin.
                    repin = name != null ? Progression.ProgressionGates.CheckSave(name, now) : null,
                };
                return true;
            }
            // The recipe gate. Read every effective CraftKey off the
            // local Player.m_knownRecipes -- the SAME field Patch_RecipeGates
            // writes -- plus the in-world googles stick, back as booleans the
            // instance test asserts. We deliberately do not call the private
            // RecipeGates.Effective(): reading what the game actually serves is
            // the honest check, and a private method needs reflection here. The
            // googles=1 flip the Postfix adds is what the googles_on command in
            // Common/SlashCommands.cs exercises directly.
            case "pg_gate":
            {
                var me = Player.m_localPlayer;
                // One or more old prefab names; masks_on needs every flower
                // form, because progression owns the item key, not the model.
                var seed = (args["prefabs"] as JArray)
                    ?.Select(x => (string)x).ToList()
                    ?? new List<string>();
                // Unlike pg_item, both forms are combined here: a single prefab is appended to any
                // prefabs array.
                if (args["prefab"] != null) seed.Add((string)args["prefab"]);
                var gates = seed
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => (object)new
                    {
                        prefab = n,
                        granted = me != null
                            && me.m_knownRecipes.Contains(GatekeeperKeys.SanitizeKey(n)),
                    })
                    .ToArray();
                // The power comes from the argument first, then from the local player's guardian
                // power, and is "" when neither is present.
                string power = (string)args["power"] ?? me?.GetGuardianPowerName() ?? "";
                result = new
                {
                    enabled = Progression.ProgressionGates.Enabled,
                    synced = Progression.ProgressionKeys.Synced,
                    keys = Progression.ProgressionKeys.Keys.OrderBy(k => k).ToArray(),
                    // Every canonical tier key this build knows how to gate on,
                    // in tier order -- tier 0 included. The client must hold
                    // none of them for a fresh character (hold-back).
                    tierKeys = Enumerable.Range(0, World.Zones.TierCount)
                        .Select(t => Progression.ProgressionGates.KeyForTier(t) ?? "")
                        .ToArray(),
                    gates,
                    power,
                    powerKey = Progression.ProgressionGates.PowerKeyOf(power),
                    missingPowerKey = Progression.ProgressionGates.MissingPowerKey(power),
                    googles = me?.GetGuardianPowerName(),
                };
                return true;
            }
            // The server's own view of one
            // recipe: which world keys open it, what the player holds right
            // now, and what would unlock it. Named per player because a
            // kind-2 key is only reachable by the player who actually killed
            // the boss -- and every character this account owns shares one
            // world save, so the level key can only be proven per name.
            case "pg_gate_server":
            {
                string name = (string)args["name"];
                // Only enabled dungeons are listed.
                var tiers = Dungeons.DungeonData.Enabled
                    .Select(d => new
                    {
                        name = d.name,
                        key = Progression.ProgressionGates.DungeonKey(d),
                        level = d.minLevel,
                        granted = Progression.ProgressionGates.ServerHasKey(name,
                            Progression.ProgressionGates.DungeonKey(d)),
                    }).ToArray();
                var bosses = Raids.RaidDefs.All.Select(r => new
                {
                    raid = r.name,
                    level = r.minLevel,
                    key = Progression.ProgressionGates.RaidKey(r),
                    granted = Progression.ProgressionGates.ServerHasKey(name,
                        Progression.ProgressionGates.RaidKey(r)),
                }).ToArray();
                var seed = (args["prefabs"] as JArray)
                    ?.Select(x => (string)x).ToList() ?? new List<string>();
                // The player's keys are fetched once and then shared by every piece check below.
                var keys = Progression.ProgressionKeys.KeysOf(name);
                var pieces = seed.Select(n => new
                {
                    prefab = n,
                    key = Progression.ProgressionGates.KeyOf(n),
                    granted = keys.Contains(Progression.ProgressionGates.KeyOf(n)),
                }).ToArray();
                result = new
                {
                    name,
                    known = Progression.ProgressionKeys.IsKnown(name),
                    keys = keys.ToArray(),
                    tierKeys = tiers,
                    bossKeys = bosses,
                    pieceKeys = pieces,
                };
                return true;
            }
            // The world-level keys, and what each one
            // currently tells the server about its own level.
            case "pg_worldkeys":
            {
                var keys = ((args["keys"] as JArray) ?? new JArray())
                    .Select(x => (string)x).ToList();
                result = new
                {
                    description = Progression.WorldKeys.DescribeRequirements(),
                    remembered = Progression.ProgressionKeys.RememberedWorldKeys.ToArray(),
                    // Kind the way the player sees it, so a
                    // test can tell the progression family apart from the
                    // world-setting one.
                    kinds = keys.ToDictionary(k => k, k =>
                        Progression.WorldKeys.IsProgressionKey(k) ? "progression"
                        : Progression.WorldKeys.IsWorldSetting(k) ? "world setting"
                        : "global (other)"),
                    // And what the SERVER says right now, including the
                    // progression keys: the question is whether the two sides
                    // agree, not just whether one side is internally right.
                    server = keys.ToDictionary(k => k, k =>
                        ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k)),
                };
                return true;
            }
            // The per-player efficiency ledger, exactly as the
            // server holds it -- one entry per creature a player's hits
            // are crediting, so a test can show several players accruing
            // inefficiency on the same creature independently.
            case "pg_ledger":
            {
                // When no target is found, the whole result is null rather than an error.
                Character target = LedgerTarget(args);
                result = target == null ? null : new
                {
                    target = target.m_name,
                    health = target.GetHealth(),
                    players = Progression.DamageLedger.Describe(target),
                    // The other half of the spam-farm closure --
                    // the cheated mark is part of the per-player data, and
                    // it is what drops a whole entry out of the economy.
                    cheated = Progression.DamageLedger.IsCheated(target),
                };
                return true;
            }
            // Inject a real hit, so QA can put damage on the
            // server without waiting on the player's client budget.
            case "pg_hit":
            {
                Character target = LedgerTarget(args)
                    ?? throw new ArgumentException("no such creature here");
                // No attacker is set on this hit, unlike in pg_strike, and it deals blunt damage,
                // 50 by default.
                var hit = new HitData
                {
                    m_point = target.transform.position,
                    m_dir = Vector3.down,
                    m_damage = { m_blunt = (float?)args["damage"] ?? 50f },
                };
                target.Damage(hit);
                result = new
                {
                    health = target.GetHealth(),
                    players = Progression.DamageLedger.Describe(target),
                };
                return true;
            }
            // Mark a creature cheated the way the anticheat's
            // ban path does (m_cheated >= 2). DamageLedger mirrors this flag
            // into its own zdos, so TEST_INEFFICIENT_XL can exercise the
            // "cheated stays cheated across a restart" rule in one process
            // -- pg_ledger's "cheated" field is only as true as the ZDO.
            case "pg_cheat":
            {
                Character target = LedgerTarget(args)
                    ?? throw new ArgumentException("no such creature here");
                // m_cheated is a vanilla ZDOVars hash.
                target.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_cheated, 2);
                result = new
                {
                    cheated = Progression.DamageLedger.IsCheated(target),
                };
                return true;
            }
            // No-lawful-ghost mode. Setting mode "ghost" takes
            // the real Character.SetGhostMode path, so the lawful-death mark
            // is awarded exactly the way the client's own 3rd death does it
            // -- and the test mode flips that re-check off without needing a
            // real boss hit (killings are not farmable while testing).
            // "lawful" (re)arms the mark by itself; "ghost":false clears it,
            // exactly like a respawn.
            case "pg_mode":
            {
                // The order of these three steps matters: the no-lawful flag is set first so that
                // SetGhostMode below already runs under it, and the lawful mark is applied last so
                // an explicit value has the final word over whatever the ghost transition did.
                if (args["noLawful"] != null)
                    World.DeathSystem.TestNoLawfulGhost = (bool)args["noLawful"];
                if (args["ghost"] != null)
                    Me.SetGhostMode((bool)args["ghost"]);
                if (args["lawful"] != null)
                    World.DeathSystem.MarkLawfulGhost(Me, (bool)args["lawful"]);
                result = new
                {
                    ghost = Player.m_localPlayer != null
                        && Player.m_localPlayer.InGhostMode(),
                };
                return true;
            }
            // Strike with a poison hit -- the one the
            // spirit-form arrow intercept exists to block (the arrow still
            // lands and lowers health, so PROBE shows a real position change).
            // revive clears the death mark first, for probes that only need
            // the poison path and not a full three-death sequence.
            case "pg_strike":
            {
                Character target = LedgerTarget(args)
                    ?? throw new ArgumentException("no such creature here");
                // Revive runs before the hit, so the strike lands on a player whose death mark has
                // already been cleared.
                if ((bool?)args["revive"] == true)
                    World.DeathSystem.ClearSpirit(Me);
                var hit = new HitData
                {
                    m_point = target.transform.position,
                    m_dir = Vector3.down,
                    m_attacker = Me.GetZDOID(),
                };
                float dmg = (float?)args["damage"] ?? 20f;
                // Exactly one damage type is used: poison when poison is true, blunt otherwise,
                // each with the same amount, 20 by default.
                if ((bool?)args["poison"] == true) hit.m_damage.m_poison = dmg;
                else hit.m_damage.m_blunt = dmg;
                target.Damage(hit);
                result = new { health = target.GetHealth() };
                return true;
            }
            // Make the ledger's hit stamp look older than
            // the retention window, or inside the anti-evade reach, so a
            // test can show the sweep/scale in seconds. inReachOnly keeps
            // the stamp fresh when it already is -- a grown reach is how a
            // far-flung QA surface still counts as "holding it".
            case "pg_stale":
            {
                Character target = LedgerTarget(args);
                var entry = target != null
                    ? Progression.DamageLedger.Get(target) : null;
                bool inReach = target != null
                    && Progression.DamageLedger.PlayerInReach(target);
                // An entry is aged only if it exists, and also only if the creature is in reach
                // when inReachOnly is true. The aged field below repeats this same condition, so
                // the two must be kept in step.
                if (entry != null && ((bool?)args["inReachOnly"] != true || inReach))
                {
                    // Both stamps are moved back by the same amount, so the entry looks as if it
                    // was first hit and last held that many seconds ago; for example, with
                    // Time.time at 500 and seconds left at its default of 100, both become 400.
                    entry.FirstHit = entry.LastHitOnPlayer =
                        Time.time - ((float?)args["seconds"] ?? 100f);
                }
                result = new
                {
                    known = entry != null,
                    gradeInReach = inReach,
                    aged = entry != null
                        && ((bool?)args["inReachOnly"] != true || inReach),
                };
                return true;
            }
            // The distance rule directly, for the fractional-reach
            // cases (1.5 vs 1.5+r, 2.85 vs 2.85).
            case "pg_reach":
            {
                // The geometry is placed on the x/y plane from the origin, with flat along x and
                // up along y, so only the relative offset reaches WithinReach. For example,
                // flat=1.5 with up and radii left out tests (1.5, 0, 0) against radius 0.
                var me = new Vector3(0, 0, 0); // shape only; no world access
                // flat has no default and must be present; up and radii fall back to 0.
                var at = new Vector3((float)args["flat"], (float?)args["up"] ?? 0, 0);
                result = new
                {
                    within = Progression.DamageLedger.WithinReach(
                        me, at, (float?)args["radii"] ?? 0),
                };
                return true;
            }
            // What holding a QA surface does to the entry
            // itself -- the reach refreshes the hit stamp and sheds the
            // farm flag, exactly the two fields the live hit handler keeps
            // current for a player standing next to the creature.
            case "pg_evade":
            {
                Character target = LedgerTarget(args);
                var entry = target != null
                    ? Progression.DamageLedger.Get(target) : null;
                // Evade runs only when a ledger entry exists. With no target, both health fields
                // report 0.
                if (entry != null)
                    Progression.DamageLedger.Evade(entry);
                result = new
                {
                    known = entry != null,
                    health = target != null ? target.GetHealth() : 0f,
                    maxHealth = target != null ? target.GetMaxHealth() : 0f,
                };
                return true;
            }
        }
        // Any command not matched above is passed on, and result is set by that handler.
        return TryHandleLeveling(cmd, args, out result);
    }

    // Summarise a probe's JSON the way CharacterPatch fills a character in.
    private static Server.SaveSummary Sum(JToken t)
    {
        // Missing fields fall back to level 1 and empty quest, food and equipment lists.
        var s = new Server.SaveSummary { Level = (int?)t["level"] ?? 1 };
        foreach (JToken q in (JArray)t["quests"] ?? new JArray()) s.QuestsDone.Add((string)q);
        foreach (JToken f in (JArray)t["foods"] ?? new JArray()) s.Foods.Add((string)f);
        foreach (JToken e in (JArray)t["equipped"] ?? new JArray())
        {
            var item = Loot.ItemCodec.NewItem((string)e, 1, 1);
            // Items that NewItem cannot build are skipped, so unknown names never enter Equipped.
            if (item != null) s.Equipped.Add(item);
        }
        return s;
    }
}
