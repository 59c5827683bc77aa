namespace ValheimMMO.Automation;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.Progression;
using ValheimMMO.World;

/// <summary>
/// Test commands run inside the game by the automation suite: every handler returns a
/// JSON-able result, so the suite can assert on the game's real state.
/// </summary>
public static partial class TestCommands
{
    /// <summary>
    /// Returns false for any command it does not know, leaving result null, so the caller can hand
    /// the command to another handler; every case it does know returns true.
    /// </summary>
    private static bool TryHandleAffixes(string cmd, JObject args, out object result)
    {
        result = null;

        switch (cmd)
        {
        // ---- definitions ------------------------------------------------------------------
        case "affix_defs":
            result = new // the tables the probes test against, as the game loaded them
            {
                problems = Affixes.Problems(),
                eliteAffixes = Affixes.Db.eliteAffixes,
                championAffixes = Affixes.Db.championAffixes,
                reward = Affixes.Db.reward,
                definitions = Affixes.All
                    .Select(a => new
                    {
                        id = a.id, name = a.name, color = a.color,
                        amount = a.amount, cap = a.cap, threshold = a.threshold, every = a.every,
                        first = a.first, delay = a.delay, radius = a.radius, slow = a.slow,
                        duration = a.duration, windup = a.windup,
                        attackSpeed = a.attackSpeed, moveSpeed = a.moveSpeed, addHealth = a.addHealth,
                        addDamage = a.addDamage,
                        count = a.count, levelDrop = a.levelDrop,
                        minLevel = a.minLevel, types = a.types,
                        boss = a.boss, realm = a.realm,
                        description = Affixes.Describe(a),
                    }).ToArray(),
                // Mythic+ (Dungeons.Mythic): the realm's affix and the scaling table.
                realmAffix = Mythic.RealmAffixNow?.id,
                mythic = Mythic.Def,
                tiers = Enumerable.Range(0, Mythic.MaxTier + 1).Select(t => new
                {
                    tier = t,
                    // Rounded, so the table holds the factors without float noise.
                    healthFactor = Math.Round(Mythic.HealthFactor(t), 3),
                    damageFactor = Math.Round(Mythic.DamageFactor(t), 3),
                    copperFactor = Math.Round(Mythic.CopperFactor(t), 3),
                    itemLevelBonus = Mythic.ItemLevelBonus(t),
                    description = Mythic.Describe(t),
                }).ToArray(),
            };
            return true;

        // ---- spawning & inspecting (minibosses) -------------------------------------------
        // Spawn a creature with a chosen rank, level and affixes:
        // {"prefab":"Greydwarf","rank":"Elite","affixes":["cackle","brittle"],"immune",
        //  "level":38,"mythic","passive"} at "x"/"z" (optionally "y") -- or "distance" ahead of
        // the player named by "near".
        case "affix_spawn":
            result = AffixSpawn(args);
            return true;

        // What the game knows about a creature of ours right now: its affixes, the server's live
        // state, its tier, the target frame's text and the kill's view of it. "target": true
        // selects it for the local player first.
        case "affix_list":
        {
            var mob = FindCreature(args, out var id);
            // Selection only happens where a local player exists. A peer without one still
            // answers, with "client" false.
            if (((bool?)args["target"]).GetValueOrDefault() && Player.m_localPlayer != null)
            {
                WowHud.TargetTracker.Select(mob);
            }

            result = new
            {
                prefab = Describe(id, mob),
                name = mob.GetHoverName(),
                live = AffixServer.DescribeLive(mob),
                on = Affixes.DescribeOn(mob),
                tier = Mythic.TierOf(mob),
                // The multiplier a kill's experience is paid with.
                xpMultiplier = Math.Round(MobLevels.XpMultiplier(mob), 3),
                // What the target frame shows.
                gui = WowHud.UnitFrames.TargetAffixText,
                // Whether the local player has it selected.
                client = Player.m_localPlayer != null && WowHud.TargetTracker.Selected == mob,
                // The animator's own speed.
                animatorSpeed = mob.GetComponentInChildren<Animator>() != null
                    ? Math.Round(mob.GetComponentInChildren<Animator>().speed, 2) : 0.0,
                // The kill's view of it: its affixes and its maximum health.
                kill = new
                {
                    affixes = KillInfo.From(mob).Affixes,
                    maxHealth = Math.Round(KillInfo.From(mob).MaxHealth, 1),
                },
            };
            return true;
        }

        // Set a creature's affixes -- `affixes` as on `affix_spawn` (an empty array sets none),
        // "immune", its health ("healthPct", a fraction) and, with "shield": true, raise its
        // shield. Answers with the affixes on it and the server's live state.
        case "affix_set":
        {
            Character mob = FindCreature(args, out var id);
            // Claim ownership first, so the changes are the owner's.
            ZNetView m_Net = mob.GetComponent<ZNetView>();
            if (!m_Net.IsOwner())
            {
                m_Net.ClaimOwnership();
            }
            // "affixes" is only applied when it is an array. If it is absent, the current affixes
            // are kept; an empty array clears them.
            if (args["affixes"] is JArray arr)
            {
                Affixes.Set(mob, arr.Select(x => (string)x), (string)args["immune"]);
            }
            if (args["healthPct"] != null)
            {
                // The fraction is clamped to 0..1. For example, 0.25 of 400 max health sets 100.
                mob.SetHealth(mob.GetMaxHealth() * Mathf.Clamp01((float)args["healthPct"]));
            }
            if (((bool?)args["shield"]).GetValueOrDefault())
            {
                AffixServer.RaiseShield(mob);
            }
            result = new { prefab = Describe(id, mob), on = Affixes.DescribeOn(mob), live = AffixServer.DescribeLive(mob) };
            return true;
        }

        // Damage a creature of ours with `Character.Damage` (`{"damage":60,"type":"slash"}`),
        // optionally "from":"<player>" so the hit's attacker is a real character; "push" and
        // "stagger" set the push force and the stagger multiplier. Returns health and shield
        // before and after, and the stagger bar, re-read rather than assumed.
        case "affix_hit":
        {
            Character mob = FindCreature(args, out var id);
            // A "from" that matches no online player leaves the hit without an attacker instead of
            // failing.
            Player from = args["from"] != null ? OnlineBody((string)args["from"]) : null;
            float health0 = mob.GetHealth(), shield0 = Affixes.Shield(mob);
            var hit = new HitData
            {
                m_point = mob.GetCenterPoint(),
                m_dir = Vector3.forward,
                m_pushForce = ((float?)args["push"]).GetValueOrDefault(),
                m_staggerMultiplier = ((float?)args["stagger"]).GetValueOrDefault(1f),
            };
            // Defaults are 50 slash. An unknown type name still deals slash damage.
            SetHitDamage(ref hit.m_damage, (string)args["type"] ?? "slash", ((float?)args["damage"]).GetValueOrDefault(50f));
            if (from != null)
            {
                hit.SetAttacker(from);
            }
            // The private stagger accumulator is read through Traverse both before and after the
            // hit, so the reported charge is the game's own value and not a recomputation.
            Traverse<float> stagger = Traverse.Create(mob).Field<float>("m_staggerDamage");
            stagger.Value = 0f; // one swing, not whatever the test ran before it
            mob.Damage(hit);
            // This is the stagger threshold: max health times the stagger factor. For example, 200
            // health with a factor of 0.5 needs 100 accumulated damage.
            float stagger1 = mob.GetMaxHealth() * mob.m_staggerDamageFactor;
            // A mob counts as staggered if it is staggering now or its charge reached the
            // threshold, with a 0.01 slack for float error. A zero threshold never counts.
            bool staggered = mob.IsStaggering() || (stagger1 > 0f && stagger.Value >= stagger1 - 0.01f);
            result = new
            {
                healthBefore = Math.Round(health0, 1), health = Math.Round(mob.GetHealth(), 1),
                shieldBefore = Math.Round(shield0, 1), shield = Math.Round(Affixes.Shield(mob), 1),
                maxHealth = Math.Round(mob.GetMaxHealth(), 1),
                staggered, staggerCharge = Math.Round(stagger.Value, 1),
                // What the defender's modifiers answer to this damage type.
                received = mob.m_damageModifiers.GetModifier(TypeOf((string)args["type"])).ToString(),
            };
            return true;
        }

        // ---- a hit that comes back ---------------------------------------------------------
        // A creature of ours hits the named player through `Character.Damage`; returns the
        // creature's health before and after, and what the hit carried once it had landed.
        case "affix_strike":
        {
            Character mob = FindCreature(args, out var id);
            // A missing "target" falls back to the first online player with a body. Only a name
            // that matches nobody throws.
            Player who = OnlineBody((string)args["target"]) ?? throw new ArgumentException("no such player here");
            float mobHp = mob.GetHealth();
            // The direction is flattened to the ground plane. When the two are within 0.1 m
            // horizontally (squared 0.01), forward is used, so normalized never gets a near-zero
            // vector.
            Vector3 delta = who.transform.position - mob.transform.position;
            delta.y = 0f;
            var hit = new HitData
            {
                m_point = who.GetCenterPoint(),
                m_dir = delta.sqrMagnitude > 0.01f ? delta.normalized : Vector3.forward,
                m_hitType = HitData.HitType.EnemyHit,
            };
            hit.m_damage.m_slash = ((float?)args["damage"]).GetValueOrDefault(20f);
            hit.SetAttacker(mob);
            float was = 0f;
            who.Damage(hit);
            was = hit.m_damage.m_frost;
            result = new
            {
                mobHealthBefore = Math.Round(mobHp, 1), mobHealth = Math.Round(mob.GetHealth(), 1),
                whoHealthBefore = Math.Round(was, 2), whoHealth = Math.Round(hit.m_damage.m_slash, 2),
            };
            return true;
        }

        // ---- finishing a creature of ours through the game's own death path ---------------
        // Sets its last hit and its health to zero; `by` tags the player as the last hit's
        // attacker.
        case "affix_kill":
        {
            Character mob = FindCreature(args, out var id);
            ZNetView m_Net = mob.GetComponent<ZNetView>();
            // Ownership is claimed first so the health write below is made by the owner, as in
            // affix_set.
            if (!m_Net.IsOwner())
            {
                m_Net.ClaimOwnership();
            }
            var hit = new HitData { m_point = mob.GetCenterPoint() };
            // With no "by", OnlineBody(null) picks the first online player with a body, so the
            // kill still names an attacker whenever anyone is online. A "by" that matches nobody
            // gives a hit with no attacker.
            Player by = OnlineBody((string)args["by"]);
            if (by != null)
            {
                hit.SetAttacker(by);
            }
            // The private last-hit field is written by reflection before health drops to zero, so
            // that hit and its attacker are the last hit the death path finds.
            Traverse.Create(mob).Field("m_lastHit").SetValue(hit);
            mob.SetHealth(0f);
            result = new { killed = true, position = new[] { Math.Round(mob.transform.position.x, 1), Math.Round(mob.transform.position.y, 1), Math.Round(mob.transform.position.z, 1) } };
            return true;
        }

        // ---- stealth, for real -------------------------------------------------------------
        // What a mob senses of a player right now: the player's stealth and noise, whether the
        // mob sees, hears and senses it, and the view it has.
        case "ai_sense":
        {
            Character mob = FindCreature(args, out var id);
            Player who = OnlineBody((string)args["target"]) ?? throw new ArgumentException("no such player here");
            BaseAI ai = mob.GetBaseAI();
            ZDO zdo = who.GetComponent<ZNetView>().GetZDO();
            result = new
            {
                stealth = Math.Round(who.GetStealthFactor(), 2),
                zdoStealth = Math.Round(zdo.GetFloat(ZDOVars.s_stealth, -1f), 2),
                noise = Math.Round(who.GetNoiseRange(), 1),
                see = ai != null && ai.CanSeeTarget(who),
                hear = ai != null && ai.CanHearTarget(who),
                sense = ai != null && ai.CanSenseTarget(who),
                distance = Math.Round(Vector3.Distance(mob.transform.position, who.transform.position), 1),
                viewRange = ai != null ? ai.m_viewRange : (float?)null,
                viewAngle = ai != null ? ai.m_viewAngle : (float?)null,
                angle = Math.Round(Vector3.Angle(who.transform.position - mob.transform.position, mob.transform.forward), 0),
                enemy = BaseAI.IsEnemy(mob, who),
                ghost = who.InGhostMode(),
                owner = mob.IsOwner(),
                // The monster AI's current target.
                aiLine = ai is MonsterAI master ? master.GetTargetCreature()?.m_name : null,
            };
            return true;
        }

        // ---- the kill-credit decisions -----------------------------------------------------
        // The credited kills and the last outcome; "clear" empties the list afterwards.
        case "kill_credits":
            // ToArray copies the list before the optional Clear, so clearing does not empty the
            // answer just built.
            result = new { credited = KillCredit.Credited.ToArray(), outcome = KillCredit.LastOutcome };
            if (((bool?)args["clear"]).GetValueOrDefault())
            {
                KillCredit.Credited.Clear();
            }
            return true;

        // Who a creature of ours credits for its burning and its poison, whether those status
        // effects are running on it right now, and its damage ledger.
        case "dot_source":
        {
            var mob = FindCreature(args, out var id);
            var burn = DamageLedger.DotAttacker(mob, HitData.HitType.Burning);
            var poison = DamageLedger.DotAttacker(mob, HitData.HitType.Poisoned);
            result = new
            {
                prefab = Describe(id, mob),
                burning = mob.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning),
                poisoned = mob.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison),
                burnAttacker = burn.IsNone() ? null : burn.ToString(),
                poisonAttacker = poison.IsNone() ? null : poison.ToString(),
                ledger = DamageLedger.Describe(mob),
            };
            return true;
        }

        // ---- log & hooks -------------------------------------------------------------------
        // The server's recent affix log and the client's effect log, with the chill state --
        // optionally cleared, so a suite's slice is exactly its own run.
        case "affix_log":
            result = new
            {
                server = AffixServer.Log.Skip(Math.Max(0, AffixServer.Log.Count - ((int?)args["count"]).GetValueOrDefault(15)))
                    .ToArray(),
                tracked = AffixServer.TrackedCount,
                client = AffixClient.FxLog.ToArray(),
                chills = AffixClient.Chills,
                chillFactor = Math.Round(AffixClient.ChillFactor, 2),
                chillActive = Classes.Buffs.IsActive("affixchill"),
                glowing = AffixClient.GlowCount,
            };
            // Both logs are read into arrays above before this clear, so the answer still holds
            // what was cleared.
            if (((bool?)args["clear"]).GetValueOrDefault())
            {
                AffixServer.Log.Clear();
                AffixClient.FxLog.Clear();
            }
            return true;

        // ---- Mythic+ runs ------------------------------------------------------------------
        // Start a run at the dungeon host for "members" (or "name") at "tier". "end": true ends
        // a run going on there first; "force" sets the run's tier as given.
        case "mythic_start":
        {
            var host = Dungeon5Host(args);
            // An existing run is ended only when "end" is true. Otherwise the next check throws
            // rather than stacking a second run on the host.
            if (host.Run != null && ((bool?)args["end"]).GetValueOrDefault())
            {
                DungeonServer.EndRun(host, "test");
            }
            if (host.Run != null)
            {
                throw new InvalidOperationException("a run is going on there (end: true ends it)");
            }
            List<string> members = args["members"] is JArray arr
                ? arr.Select(x => (string)x).ToList()
                : new List<string> { (string)args["name"] };
            // An empty "members" array, or a missing "name" with no members, leaves no first
            // entry, and the command throws.
            string label = members.FirstOrDefault() ?? throw new ArgumentException("members or name");
            int tier = ((int?)args["tier"]).GetValueOrDefault(1);
            Mythic.SetPick(label, tier, true);
            // The role check is skipped for the test entry.
            bool entered;
            string err;
            // The skip flag is restored in finally, so a throwing TryEnter cannot leave role
            // checks off for later real entries.
            bool prevSkip = DungeonServer.SkipRoleCheck;
            DungeonServer.SkipRoleCheck = true;
            try
            {
                entered = DungeonServer.TryEnter(host, label, ((int?)args["level"]).GetValueOrDefault(60),
                    (string)args["class"] ?? "", false, new List<string>(), out err);
            }
            finally
            {
                DungeonServer.SkipRoleCheck = prevSkip;
            }
            // "force" only applies once the entry succeeded. It overwrites whatever tier the run
            // was given.
            if (entered && ((bool?)args["force"]).GetValueOrDefault())
            {
                host.Run.Mythic = tier;
            }
            if (entered)
            {
                // The first name entered through TryEnter. The rest are appended directly, and
                // Find skips names already on the roster, so a duplicate is never added twice.
                foreach (string m in members.Skip(1)) // extra roster names
                {
                    if (host.Run.Find(m) == null)
                    {
                        host.Run.Members.Add(new DungeonServer.Member { Name = m });
                    }
                }
            }
            result = new { entered, reason = err, mythic = host.Run?.Mythic ?? -1, run = DescribeHost(host) };
            return true;
        }

        // The current run's picture: its packs and bosses that are still found, each one's rank,
        // tier, affixes and health, and the completion numbers. "clearLoot" empties the recorded
        // loot levels first.
        case "mythic_run":
        {
            var host = Dungeon5Host(args);
            if (((bool?)args["clearLoot"]).GetValueOrDefault())
            {
                DungeonServer.LastLootLevels.Clear();
            }
            DungeonServer.Run R = host.Run;
            if (R == null)
            {
                // The cast to object gives the anonymous member a type while its value is null.
                result = new { run = (object)null };
                return true;
            }
            // Pack ids and boss ids are merged into one list, and empty ids are dropped.
            var packs = R.Packs.Values.SelectMany(x => x)
                .Concat(R.Bosses.Select(b => b.Zdo)).Where(z => !z.IsNone()).ToList();
            var mobs = new List<object>();
            foreach (ZDOID z in packs)
            {
                UnityEngine.GameObject go = ZNetScene.instance.FindInstance(z);
                Character C = go != null ? go.GetComponent<Character>() : null;
                // Ids whose instance is not loaded here, or that are not characters, are left out,
                // so "mobs" only lists creatures this peer has.
                if (C == null)
                {
                    continue;
                }
                mobs.Add(new
                {
                    id = z.ToString(),
                    prefab = Utils.GetPrefabName(C.gameObject),
                    boss = DungeonMobs.BossId(C),
                    rank = MobLevels.GetRank(C).ToString(),
                    affixTier = Mythic.TierOf(C),
                    affixes = Affixes.Of(C).Select(a => a.id).ToArray(),
                    maxHealth = Math.Round(C.GetMaxHealth(), 1),
                    dead = C.IsDead(),
                });
            }
            result = new
            {
                run = new { id = R.Id, leader = R.Leader, mythic = R.Mythic, spawned = R.Spawned, completed = R.Completed },
                realmAffix = Mythic.RealmAffixNow?.id,
                mobs,
                loot = DungeonServer.LastLootLevels.ToArray(),
                reward = DungeonServer.LastCompletionGold,
                baseReward = host.Def.completion.gold,
                bossBase = host.Def.bosses.ToDictionary(b => b.id, b => b.health),
                itemLevel = host.Def.Zone.ItemLevel,
                level = host.Def.level,
            };
            return true;
        }

        // A player's Mythic+ table. "set" is {"<dungeon id>": <best>}, written through the
        // lockouts first.
        case "mythic_unlocked":
        {
            string name = (string)args["name"] ?? throw new ArgumentException("name");
            if (args["set"] is JObject set)
            {
                foreach (var kv in set)
                {
                    // Each value is cast to int, so a non-integer best throws partway through,
                    // after earlier entries were written.
                    DungeonServer.Lockouts.SetMythicBest(name, kv.Key, (int)kv.Value, true);
                }
            }
            result = new
            {
                name = name,
                favourite = Mythic.PickOf(name),
                bonus = DungeonData.Db.dungeons.ToDictionary(d => d.id, d => Mythic.Unlocked(name, d)),
                best = DungeonData.Db.dungeons.ToDictionary(d => d.id, d => DungeonServer.Lockouts.MythicBest(name, d.id)),
                dungeonBest = DungeonData.Db.dungeons.ToDictionary(d => d.id, d => Mythic.DungeonBestOf(name, d.id)),
            };
            return true;
        }

        // The client's own Mythic+ view: "pick" sets its pick, "ask" asks the host for its info,
        // and "id" reads that dungeon's stele text; also the last completion reward it got.
        case "mythic_client":
        {
            string pick = null;
            if (args["pick"] != null)
            {
                pick = Mythic.SetMyPick((int)args["pick"]);
            }

            if (((bool?)args["ask"]).GetValueOrDefault())
            {
                Mythic.AskInfo(true);
            }

            DungeonDef def = args["id"] != null ? DungeonData.Get((string)args["id"]) : null;
            result = new
            {
                pick = pick,
                myPick = Mythic.MyPick,
                gotInfo = Mythic.HaveInfo,
                myBonus = Mythic.MyUnlocked,
                myRealmAffix = Mythic.MyRealmAffix,
                stele = def != null ? Mythic.SteleText(def) : null,
                rewardGold = DungeonClient.LastRewardGold,
                rewardTier = DungeonClient.LastRewardTier,
            };
            return true;
        }
        default:
            return false;
        }
    }

    /// <summary>The player's body among the server's online players (null name = first with a body).</summary>
    private static Player OnlineBody(string name)
    {
        List<DungeonServer.Online> online = DungeonServer.OnlinePlayers();
        // A null name takes the first online entry that has a body. A name is matched with
        // DungeonServer.Same, and a matched player without a body still yields null.
        DungeonServer.Online me = name == null
            ? online.FirstOrDefault(p => p.Body != null)
            : online.FirstOrDefault(p => DungeonServer.Same(p.Name, name));
        return me?.Body;
    }

    /// <summary>
    /// The names and the slash fallback must match SetHitDamage, so "received" describes the same
    /// type the hit carried. An unknown or missing type becomes slash in both.
    /// </summary>
    private static HitData.DamageType TypeOf(string type) => (type ?? "slash").ToLowerInvariant() switch
    {
        "blunt" => HitData.DamageType.Blunt,
        "pierce" => HitData.DamageType.Pierce,
        "fire" => HitData.DamageType.Fire,
        "frost" => HitData.DamageType.Frost,
        "lightning" => HitData.DamageType.Lightning,
        "poison" => HitData.DamageType.Poison,
        "spirit" => HitData.DamageType.Spirit,
        _ => HitData.DamageType.Slash,
    };

    /// <summary>
    /// The amount is only written into one field. The rest of the damage struct is left as it was.
    /// </summary>
    private static void SetHitDamage(ref HitData.DamageTypes d, string type, float amount)
    {
        switch ((type ?? "slash").ToLowerInvariant())
        {
        case "blunt": d.m_blunt = amount; break;
        case "pierce": d.m_pierce = amount; break;
        case "fire": d.m_fire = amount; break;
        case "frost": d.m_frost = amount; break;
        case "lightning": d.m_lightning = amount; break;
        case "poison": d.m_poison = amount; break;
        case "spirit": d.m_spirit = amount; break;
        default: d.m_slash = amount; break;
        }
    }

    private static object AffixSpawn(JObject args)
    {
        string prefab = (string)args["prefab"] ?? "Greydwarf";
        GameObject p = ZNetScene.instance?.GetPrefab(prefab);
        if (p == null)
        {
            throw new ArgumentException("no prefab '" + prefab + "'");
        }
        Vector3 at;
        if (args["x"] != null)
        {
            at = new Vector3((float)args["x"], 0f, (float)args["z"]);
            // Without "y", the creature is placed 0.3 above the ground height at x/z.
            at.y = args["y"] != null ? (float)args["y"] : ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
        }
        else
        {
            Transform near = OnlineBody((string)args["near"])?.transform
                ?? throw new InvalidOperationException("no player to spawn near");
            Vector3 f = near.forward;
            f.y = 0f;
            // The spawn point is "distance" (default 6) along the player's flattened facing,
            // raised 0.3. For example, a player at (10,0,20) facing +z gives (10,0.3,26).
            at = near.position + (f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward) * ((float?)args["distance"]).GetValueOrDefault(6f)
                + (Vector3.up * 0.3f);
        }

        GameObject go = UnityEngine.Object.Instantiate(p, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character C = go.GetComponent<Character>();
        if (C == null) { ZNetScene.instance.Destroy(go); throw new ArgumentException("'" + prefab + "' is not a creature"); }
        // A missing or unparsable rank becomes Elite. Parsing ignores case.
        MobRank rank = Enum.TryParse((string)args["rank"] ?? "Elite", true, out MobRank r) ? r : MobRank.Elite;
        if (args["mythic"] != null) // marks it as a pack of a run at that tier
        {
            DungeonMobs.Zdo(C).Set("ValheimMMO.D5.Mythic", (int)args["mythic"]);
        }
        MobLevels.SetRank(C, rank);
        if (args["level"] != null)
        {
            MobLevels.SetZoneLevel(C, (int)args["level"]);
        }
        if (args["affixes"] is JArray list)
        {
            Affixes.Set(C, list.Select(x => (string)x), (string)args["immune"]);
        }
        if (((bool?)args["passive"]).GetValueOrDefault())
        {
            C.GetBaseAI()?.SetPatrolPoint();
        }
        // The creature is registered under its instance id, the same id the answer's prefab
        // description is built from.
        Spawned[go.GetInstanceID()] = C;
        return new
        {
            prefab = Describe(go.GetInstanceID(), C),
            on = Affixes.DescribeOn(C),
            name = C.GetHoverName(),
        };
    }
}
