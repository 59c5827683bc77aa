/*
 * Runs automation test commands for the anti-cheat incident system, ally buffs and boss altars.
 * Each TryHandle method switches on the command string and reads optional JSON fields, falling
 * back to defaults. It then calls into the game or mod systems and puts an anonymous object in
 * result for serialization. A method returns false for a command it does not know, so a caller can
 * try the handlers in turn, and it throws when input is bad or the needed game state is absent.
 * Many commands use Me, the local player, or NearestAltar, so they need a loaded player; ac2_hit
 * and ac2_kills instead resolve a named character to its network peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Quests;
using ValheimMMO.Server;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Handles the ac2_* commands: reading detector state and incidents, overriding detector
        /// modes, and feeding synthetic hits, kills, movement, container access and repeated
        /// ability RPCs through the anti-cheat paths.
        /// </summary>
        static bool TryHandleAntiCheatIncidents(string cmd, JObject args, out object result)
        {
            // The out parameter must be assigned on every path, so result starts as null and stays
            // null for unknown commands.
            result = null;
            switch (cmd)
            {
            case "ac2_state":
            {
                // The account is looked up only when a name is given; if ByName finds nobody, the
                // ?. yields null and StandingOf is asked about a null account.
                string account = (string)args["name"] != null ? CharacterServer.ByName((string)args["name"])?.Account : null;
                result = new
                {
                    state = AntiCheat.DetectState(),
                    admin = AntiCheatIncidents.AdminModes(),
                    standing = AntiCheatIncidents.StandingOf(account),
                    incidents = (string)args["name"] != null ? AntiCheatIncidents.AdminList((string)args["name"], null,
                        (string)args["detector"], 1, (int?)args["limit"] ?? 20) : (object)null,
                };
                return true;
            }
            case "ac2_mode":
            {
                // Reset runs first, so one call can wipe every override and then set a fresh mode
                // below.
                if ((bool?)args["reset"] == true)
                {
                    AntiCheatIncidents.TestModes.Clear();
                    AntiCheatIncidents.TestActOnBridge = false;
                    AntiCheatIncidents.TestReset();
                }
                if (args["detector"] != null && args["mode"] != null)
                    AntiCheatIncidents.TestModes[(string)args["detector"]] = (AcMode)Enum.Parse(typeof(AcMode), (string)args["mode"], true);
                if (args["actOnBridge"] != null) AntiCheatIncidents.TestActOnBridge = (bool)args["actOnBridge"];
                // Modes are converted to their names so the reply serializes as readable strings.
                result = new { modes = AntiCheatIncidents.TestModes.ToDictionary(kv => kv.Key, kv => kv.Value.ToString()), actOnBridge = AntiCheatIncidents.TestActOnBridge };
                return true;
            }
            // `far` moves the creature 60 m from its attacker for the duration of the judgement.
            case "ac2_hit":
            {
                // The character is resolved to its peer id, then to the live peer; an offline name
                // throws here, before any state is touched.
                long body = CharacterServer.PeerOf((string)args["name"]);
                ZNetPeer peer = ZNet.instance.GetPeer(body) ?? throw new ArgumentException("that character is not online");
                ZDO body_ = ZDOMan.instance.GetZDO(peer.m_characterID) ?? throw new InvalidOperationException("no character object");
                // Picks the living non-player character closest, in 3D distance, to the attacker's
                // position as recorded in its character ZDO.
                Character target = Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && !c.IsDead())
                    .OrderBy(c => Vector3.Distance(c.transform.position, body_.GetPosition())).FirstOrDefault()
                    ?? throw new InvalidOperationException("no creature near");
                ZDO target_ = target.GetComponent<ZNetView>().GetZDO();
                // The attacker is the peer's character ZDOID, so the judgement attributes the hit
                // to that player.
                HitData hit = new HitData { m_attacker = peer.m_characterID };
                // Skill defaults to Swords and is parsed case-insensitively; backstab defaults to
                // 1 and slash damage to 10.
                hit.m_skill = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), (string)args["skill"] ?? "Swords", true);
                hit.m_backstabBonus = (float?)args["backstab"] ?? 1f;
                hit.m_damage.m_slash = (float?)args["damage"] ?? 10f;
                // The original position is captured before any move so it can be put back
                // afterwards.
                Vector3 restoreTo = target_.GetPosition();
                // With far set, the target is placed 60 m along world +z from the attacker, well
                // out of melee reach.
                if ((bool?)args["far"] == true) target_.SetPosition(body_.GetPosition() + Vector3.forward * 60f);
                bool landed;
                // The finally block restores the target's position even if the judgement throws,
                // so a failed test never leaves the creature displaced.
                try { landed = AntiCheat.TestJudgeHit(peer, target_, hit); }
                finally { if ((bool?)args["far"] == true) target_.SetPosition(restoreTo); }
                result = new { landed, target = target.name, state = AntiCheat.DetectState() };
                return true;
            }
            case "ac2_kills":
            {
                long body = CharacterServer.PeerOf((string)args["name"]);
                // Count is clamped to 1..3000 (default 600); every is the mean gap in seconds
                // between kills.
                int count = Mathf.Clamp((int?)args["count"] ?? 600, 1, 3000);
                float every = (float?)args["every"] ?? 30f;
                float jitter = (float?)args["jitter"] ?? 1f;
                float spread = (float?)args["spread"] ?? 0f;
                // Current time in Unix seconds, used as the upper bound for every synthetic kill
                // time.
                double t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                // A fixed seed of 5 makes the jitter and spread sequence identical on every run,
                // so results are reproducible.
                System.Random r = new System.Random(5);
                // Earlier kill history for this name is dropped so the series is judged on its
                // own.
                AntiCheat.TestForgetKills((string)args["name"]);
                // The series starts count × every seconds in the past so it ends near now; with
                // 600 kills every 30 s it begins 18000 s ago.
                double clock = t - count * every;
                string flagged = null;
                for (int i = 0; i < count; i++)
                {
                    // Each gap is every plus a uniform offset in [-jitter, +jitter); with every 30
                    // and jitter 1, gaps fall between 29 and 31 s.
                    clock += every + (r.NextDouble() * 2 - 1) * jitter;
                    // Positions are random in [0, spread) on x and z, and Math.Min keeps times
                    // from passing now. Only the last call gets true, and flagged is overwritten
                    // each pass, so the reply carries the final call's result.
                    flagged = AntiCheat.TestKill(body, (string)args["name"], Math.Min(clock, t), new Vector3((float)r.NextDouble() * spread, 0f, (float)r.NextDouble() * spread), i == count - 1);
                }
                result = new { flagged };
                return true;
            }
            case "ac2_fly":
            {
                Player me = Me ?? throw new InvalidOperationException("no player");
                bool on = (bool?)args["on"] ?? true;
                // m_debugFly is a private field, so it is written through Harmony's Traverse
                // reflection helper.
                Traverse.Create(me).Field("m_debugFly").SetValue(on);
                float up = (float?)args["up"] ?? 0f;
                // A nonzero up shifts the player vertically by that many metres.
                if (up != 0f) me.transform.position = me.transform.position + Vector3.up * up;
                result = new { flying = on, y = me.transform.position.y };
                return true;
            }
            case "ac2_grab":
            {
                Player me = Me ?? throw new InvalidOperationException("no player");
                string prefab = (string)args["prefab"];
                // Finds the nearest loaded container whose prefab name equals the given prefab,
                // measured from the local player.
                Container chest = UnityEngine.Object.FindObjectsOfType<Container>().Where(c => Utils.GetPrefabName(c.gameObject) == prefab)
                    .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position)).FirstOrDefault()
                    ?? throw new InvalidOperationException("no chest near");
                ZDO z = chest.GetComponent<ZNetView>().GetZDO();
                // The prior owner is kept so the reply can show the change of ownership.
                long previous = z.GetOwner();
                // The local session claims the chest's ZDO, and then the stored item string is
                // written back through Set.
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(ZDOVars.s_items, z.GetString(ZDOVars.s_items, ""));
                result = new { chest = chest.name, ownerBefore = previous, ownerNow = z.GetOwner(), uid = z.m_uid.ToString() };
                return true;
            }
            // Sends the same ability RPC a few times over the routed wire with caster == self.
            case "ac2_release":
            {
                Player me = Me ?? throw new InvalidOperationException("no player");
                string ability = (string)args["ability"] ?? throw new ArgumentException("ability is required");
                // Count is clamped to 1..200 with a default of 40.
                int count = Mathf.Clamp((int?)args["count"] ?? 40, 1, 200);
                for (int i = 0; i < count; i++)
                {
                    // A fresh package per call, written field by field in the order the
                    // ValheimMMO_SpellFx handler reads them; the player's own ZDOID goes in the
                    // caster slot.
                    ZPackage pkg = new ZPackage();
                    pkg.Write(1);
                    pkg.Write(ability);
                    pkg.Write(2);
                    pkg.Write(me.GetZDOID());
                    pkg.Write(ZDOID.None);
                    pkg.Write(me.transform.position);
                    pkg.Write(Vector3.zero);
                    pkg.Write(0f);
                    pkg.Write(0f);
                    pkg.Write("");
                    // A target of 0L is ZRoutedRpc.Everybody, so each package is broadcast over
                    // the routed wire.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ValheimMMO_SpellFx", pkg);
                }
                result = new { invoked = count };
                return true;
            }
            default: return false;
            }
        }

        /// <summary>
        /// Handles the ally_* commands, which inspect and drive the AllyBuffs system: status,
        /// definition table, enable switch, caster setup, reset, lethal damage and buff requests.
        /// </summary>
        static bool TryHandleAllyBuffs(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
            case "ally_buffs":
                result = AllyBuffs.Status();
                return true;

            case "ally_table":
                // One row per buff definition; clamped shows what AmountCap returns for that
                // definition with an argument of 20, beside the raw base amount.
                result = AllyBuffs.Table.Values.Select(d => new
                {
                    id = d.Id,
                    name = d.Name,
                    cls = d.ClassId,
                    level = d.MinLevel,
                    cooldown = d.Cooldown,
                    max = d.MaxSeconds,
                    cap = d.MaxTargets,
                    kind = d.Kind.ToString(),
                    amount = d.BaseAmount,
                    clamped = AllyBuffs.AmountCap(d, 20),
                }).ToArray();
                return true;

            // The switch defaults to on when no value is given, and the reply reads Enabled back
            // instead of echoing the input.
            case "ally_switch":
                AllyBuffs.TestSetEnabled((bool?)args["on"] ?? true);
                result = new { on = AllyBuffs.Enabled };
                return true;

            case "ally_peers":
                // Without a network instance the reply is an empty array rather than an exception.
                result = ZNet.instance == null ? (object)new object[0]
                    : ZNet.instance.GetPeers().Select(p => (object)new { name = p.m_playerName, peer = p.m_uid }).ToArray();
                return true;

            case "ally_caster":
                // Level defaults to 1; name and class pass through unchecked.
                AllyBuffs.TestSetCaster((string)args["name"], (string)args["class"], (int?)args["level"] ?? 1);
                result = new { ok = true };
                return true;

            case "ally_reset":
                AllyBuffs.TestReset();
                result = new { ok = true };
                return true;

            // Kills the local player through the regular damage path.
            case "ally_lethal":
            {
                Player me = Player.m_localPlayer;
                // God mode is turned off first; otherwise Damage would be ignored and the test
                // could not kill.
                me.SetGodMode(false);
                HitData hit = new HitData { m_point = me.transform.position, m_hitType = HitData.HitType.Undefined };
                // Three times max health exceeds any remaining health, so the hit is lethal unless
                // something in the damage path intervenes; the reply reports whether the
                // guardianspirit buff is active afterwards.
                hit.m_damage.m_damage = me.GetMaxHealth() * 3f;
                me.Damage(hit);
                result = new { health = me.GetHealth(), dead = me.IsDead(), spirit = Buffs.IsActive("guardianspirit") };
                return true;
            }

            case "ally_buff_request":
                // Peer is required, since casting a missing token to long throws; amount defaults
                // to 0 and duration to 10 seconds.
                AllyBuffs.Request((long)args["peer"], (string)args["id"], (float?)args["amount"] ?? 0f, (float?)args["seconds"] ?? 10f);
                result = new { sent = true };
                return true;

            default: return false;
            }
        }

        /// <summary>
        /// Handles the altar_* commands for boss offering bowls: listing them across location
        /// prefabs, checking gates, using bowls and item stands, and finding or removing boss
        /// instances.
        /// </summary>
        static bool TryHandleAltars(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
            case "altar_list":
            {
                List<object> rows = new List<object>();
                // Placed location instances are copied once, so the per-bowl position lookup below
                // does not query the zone system again.
                List<ZoneSystem.LocationInstance> placed = ZoneSystem.instance.GetLocationList().ToList();
                foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
                {
                    // Disabled locations and invalid asset references are skipped before any load
                    // is attempted.
                    if (location == null || !location.m_enable || !location.m_prefab.IsValid) continue;
                    GameObject asset;
                    try
                    {
                        // A location whose prefab fails to load is skipped; each successful Load
                        // is balanced by a Release, on the null-asset path or after the bowls are
                        // read.
                        location.m_prefab.Load();
                        asset = location.m_prefab.Asset;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (asset == null) { location.m_prefab.Release(); continue; }
                    // The name falls back from the reference name to the configured prefab name to
                    // the asset's own name.
                    string location_ = location.m_prefab.name ?? location.m_prefabName ?? asset.name;
                    // Passing true includes inactive children, so bowls in disabled parts of the
                    // prefab are listed too.
                    foreach (OfferingBowl bowl in asset.GetComponentsInChildren<OfferingBowl>(true))
                    {
                        Character boss = BossAltars.BossOf(bowl);
                        rows.Add(new
                        {
                            location = location_,
                            bowlBoss = bowl.m_bossPrefab != null ? bowl.m_bossPrefab.name : null,
                            hasCreatureComponent = bowl.m_bossPrefab != null && bowl.m_bossPrefab.GetComponent<Character>() != null,
                            itemPrefab = bowl.m_itemPrefab != null ? bowl.m_itemPrefab.name : null,
                            bossKey = boss != null ? Utils.GetPrefabName(boss.gameObject) : null,
                            title = boss != null ? BossAltars.Title(boss) : null,
                            refusalItem = bowl.m_bossItem != null ? bowl.m_bossItem.name : null,
                            pooledItems = bowl.m_bossItems,
                            useStands = bowl.m_useItemStands,
                            claimingQuests = boss != null ? BossAltars.QuestsFor(boss, null).Select(q => q.id).ToArray() : new string[0],
                            positions = placed.Where(li => li.m_location == location).Take(3)
                                .Select(li => new[] { Math.Round(li.m_position.x, 1), Math.Round(li.m_position.y, 1), Math.Round(li.m_position.z, 1) }).ToArray(),
                        });
                    }
                    location.m_prefab.Release();
                }
                result = rows.ToArray();
                return true;
            }
            case "altar_check":
            {
                // The boss prefab must exist and carry a Character; each failure throws its own
                // ArgumentException.
                Character boss = (ZNetScene.instance.GetPrefab((string)args["boss"])
                    ?? throw new ArgumentException($"no prefab '{args["boss"]}'")).GetComponent<Character>()
                    ?? throw new ArgumentException("not a creature");
                QuestDef best;
                // Check returns the gate result and fills best with the matching quest, or null if
                // there is none.
                BossAltars.Gate gate = BossAltars.Check(Me, boss, out best);
                result = new
                {
                    zoneBoss = BossAltars.IsZoneBoss(boss),
                    title = BossAltars.Title(boss),
                    result = gate.ToString(),
                    quest = best != null ? best.id : null,
                    message = BossAltars.RefusalText(gate, boss, best),
                    claiming = BossAltars.QuestsFor(boss, Me).Select(q => q.id).ToArray(),
                };
                return true;
            }
            case "altar_state":
            {
                OfferingBowl bowl = NearestAltar(args);
                // With no altar in range the reply is { found = false } instead of an exception.
                result = bowl == null ? (object)new { found = false } : BossAltars.Describe(bowl, Me);
                return true;
            }
            // `altar_interact` clicks the bowl through Player.Interact; `altar_useitem` offers an item
            // (the bowl's boss item unless `prefab` is given).
            case "altar_interact":
            case "altar_useitem":
            {
                OfferingBowl bowl = NearestAltar(args) ?? throw new InvalidOperationException("no altar loaded nearby");
                // Materials are counted by the boss item's shared name before the action, so a
                // caller can compare with altar_after.
                string material = bowl.m_bossItem != null ? bowl.m_bossItem.m_itemData.m_shared.m_name : null;
                int materialsBefore = material != null ? Me.GetInventory().CountItems(material) : 0;
                // The message total is snapshotted so only messages produced by this action are
                // returned.
                int before2 = MessagesTotal;
                bool used = true;
                if (cmd == "altar_interact")
                {
                    // Player.Interact is invoked through a reflected method with the bowl and two
                    // false flags, as a click would.
                    PlayerInteract.Invoke(Me, new object[] { bowl.gameObject, false, false });
                }
                else
                {
                    // An explicit prefab overrides the bowl's own boss item.
                    string prefab = ((string)args["prefab"]) ?? (bowl.m_bossItem != null ? bowl.m_bossItem.name : null);
                    ItemDrop.ItemData item = Find(prefab)
                        ?? throw new ArgumentException($"no {prefab} in the inventory");
                    // Only this path sets used from UseItem; after altar_interact it stays true.
                    used = bowl.UseItem(Me, item);
                }
                // materials is the count taken before the action, not after it.
                result = new { used, materials = materialsBefore, messages = MessagesSince(before2), lastRefusal = BossAltars.LastRefusal, state = BossAltars.Describe(bowl, Me) };
                return true;
            }
            case "altar_after":
            {
                OfferingBowl bowl = NearestAltar(args) ?? throw new InvalidOperationException("no altar loaded nearby");
                ItemDrop.ItemData material = bowl.m_bossItem != null ? bowl.m_bossItem.m_itemData : null;
                result = new {
                    materials = material != null ? Me.GetInventory().CountItems(material.m_shared.m_name) : 0,
                    state = BossAltars.Describe(bowl, Me),
                };
                return true;
            }
            // Removes loaded instances of the boss nearby, claiming ownership first so the
            // destruction replicates.
            case "altar_cleanup":
            {
                // Defaults to Eikthyr; the centre is the local player, or x/z from args at y 0
                // when no player exists.
                string boss_ = ((string)args["boss"]) ?? "Eikthyr";
                UnityEngine.Vector3 at_ = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
                    : new UnityEngine.Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f);
                float range = (float?)args["radius"] ?? 100f;
                int cleaned = 0;
                // The list is copied first because destroying characters changes the underlying
                // collection during the loop.
                foreach (Character creature in Character.GetAllCharacters().ToList())
                {
                    if (creature == null || creature is Player) continue;
                    if (Utils.GetPrefabName(creature.gameObject) != boss_) continue;
                    // Distance is measured on the horizontal plane only, so height differences
                    // never exclude a boss.
                    if (Utils.DistanceXZ(creature.transform.position, at_) > range) continue;
                    ZNetView nv_ = creature.GetComponent<ZNetView>();
                    // Objects without a valid network view are skipped, since ownership cannot be
                    // claimed on them.
                    if (nv_ == null || !nv_.IsValid()) continue;
                    nv_.ClaimOwnership();
                    ZNetScene.instance.Destroy(creature.gameObject);
                    cleaned++;
                }
                result = new { cleaned };
                return true;
            }
            // Read-only view of the boss objects near a point: live characters this client sees and
            // the ZDOs of that prefab in the surrounding sectors, with owner and summon data.
            case "altar_bosses_near":
            {
                string bossName = ((string)args["boss"]) ?? "Eikthyr";
                UnityEngine.Vector3 at_ = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
                    : new UnityEngine.Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f);
                float range = (float?)args["radius"] ?? 100f;
                List<ZDO> zdos = new List<ZDO>();
                if (ZDOMan.instance != null)
                {
                    // The stable hash of the prefab name is the value stored as the ZDO prefab, so
                    // it identifies the boss without loading it.
                    int hash = bossName.GetStableHashCode();
                    List<ZDO> sectorZdos = new List<ZDO>();
                    // Collects ZDOs in the sectors around the point's zone, then keeps those of
                    // the boss prefab within the horizontal radius.
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at_), new SimulationDistance(3, 0, false), sectorZdos, null);
                    zdos = sectorZdos.Where(z => z.GetPrefab() == hash && Utils.DistanceXZ(z.GetPosition(), at_) <= range).ToList();
                }
                // The live count covers every loaded boss of that name on this client, with no
                // radius applied.
                int liveBosses = Character.GetAllCharacters().Count(c =>
                    c != null && Utils.GetPrefabName(c.gameObject) == bossName && !c.IsPlayer() && !c.IsDead());
                result = new
                {
                    bosses = liveBosses,
                    matching = zdos.Count,
                    instances = zdos.Select(z =>
                    {
                        // FindInstance returns null for ZDOs not instantiated on this client, so
                        // loaded is false and hp and maxHealth report -1.
                        ZNetView nv_ = ZNetScene.instance.FindInstance(z);
                        Character bc = nv_ != null ? nv_.GetComponent<Character>() : null;
                        MonsterAI ai_ = bc != null ? bc.GetComponent<MonsterAI>() : null;
                        Character target_ = ai_ != null ? AiTarget(ai_) : null;
                        return new
                        {
                            uid = z.m_uid.ToString(), owner = z.GetOwner(), loaded = bc != null,
                            alive = bc != null && !bc.IsDead(), hp = bc == null ? -1 : Math.Round(bc.GetHealth(), 1),
                            maxHealth = bc == null ? -1 : Math.Round(bc.GetMaxHealth(), 1),
                            target = target_ != null ? target_.GetHoverName() : null,
                            summoner = z.GetLong("ValheimMMO.AltarSummoner", 0L), summoned = z.GetLong("ValheimMMO.AltarSummoned", 0L) != 0,
                            damage = bc == null ? null : Progression.DamageLedger.Describe(bc),
                            pos = new[] { Math.Round(z.GetPosition().x, 1), Math.Round(z.GetPosition().z, 1) },
                        };
                    }).ToArray(),
                };
                return true;
            }
            case "altar_watch":
                // clear sets the abandon timer to 0; otherwise seconds overrides it when present;
                // with neither, it is left unchanged.
                if ((bool?)args["clear"] == true) BossAltars.TestAbandonSeconds = 0f;
                else if (args["seconds"] != null) BossAltars.TestAbandonSeconds = (float)args["seconds"];
                result = BossAltars.DescribeWatch();
                return true;
            // Uses ONE stand: `index` into StandsOf(bowl), or omitted for the first empty one.
            // `altar_stand_interact` clicks it through Player.Interact instead of offering an item.
            case "altar_stand_interact":
            case "altar_stand_useitem":
            {
                OfferingBowl bowl = NearestAltar(args) ?? throw new InvalidOperationException("no altar loaded nearby");
                List<ItemStand> stands = BossAltars.StandsOf(bowl);
                // An explicit index selects that stand directly and throws when out of range;
                // without one, the first empty stand is used.
                ItemStand stand = args["index"] == null ? stands.FirstOrDefault(s => !s.HaveAttachment())
                    ?? throw new InvalidOperationException("no empty stand")
                    : stands[(int)args["index"]];
                int before = MessagesTotal;
                if (cmd == "altar_stand_interact")
                {
                    PlayerInteract.Invoke(Me, new object[] { stand.gameObject, false, false });
                }
                else
                {
                    ItemDrop.ItemData item = Find((string)args["prefab"]) ?? throw new ArgumentException($"no {args["prefab"]} in the inventory");
                    stand.UseItem(Me, item);
                }
                // kind is the chosen stand's position in the StandsOf list.
                result = new { messages = MessagesSince(before), kind = stands.IndexOf(stand), state = BossAltars.Describe(bowl, Me) };
                return true;
            }
            case "altar_stands_clear":
            {
                OfferingBowl bowl = NearestAltar(args) ?? throw new InvalidOperationException("no altar loaded nearby");
                int removed = 0;
                // Only stands that hold an attachment are cleared and counted.
                foreach (ItemStand stand in BossAltars.StandsOf(bowl))
                {
                    if (!stand.HaveAttachment()) continue;
                    stand.DestroyAttachment();
                    removed++;
                }
                result = new { removed };
                return true;
            }
            default: return false;
            }
        }

        /// <summary>
        /// Returns the first altar BossAltars.Near yields within the range (default 60 m) of the
        /// local player, or null if there is none.
        /// </summary>
        static OfferingBowl NearestAltar(JObject args)
            => BossAltars.Near(Me.transform.position, (float?)args["range"] ?? 60f).FirstOrDefault();
    }
}
