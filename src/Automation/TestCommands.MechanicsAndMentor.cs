using HarmonyLib;
using ValheimMMO.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Progression;
using ValheimMMO.UI;
using ValheimMMO.Territory;
using Newtonsoft.Json.Linq;
using ValheimMMO.World;
using ValheimMMO.Mentor;
using ValheimMMO.Dungeons;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// <summary>The boss-mechanic harness (mech_ names): timer control,
    /// phase forcing, attach/freeze/hit/use, fires, no-build checks, client probes.</summary>
    private static bool TryHandleMechanics(string cmd, JObject args, out object result)
    {
        // Sets result to null first, so an unrecognised command leaves the out parameter null when
        // the default case returns false.
        result = null;
        switch (cmd)
        {
            case "boss_alerts":
                // Showing an alert is optional; the current alert status is returned either way.
                if ((string)args["show"] != null) BossAlerts.Show((string)args["show"]);
                result = new { active = BossAlerts.Active, shown = BossAlerts.Shown() };
                return true;

            case "mech_defs": // the mechanics file + what this server can build
                // The look entry is filled only when a local player exists, and is null otherwise.
                // The two prefab checks report whether the custom stone and body prefabs are
                // registered in this scene.
                result = new
                {
                    problems = BossMechanics.Problems.ToArray(),
                    look = Player.m_localPlayer != null
                        ? BossMechanics.LookOf(Player.m_localPlayer.GetComponent<ZNetView>().GetZDO(), null)
                        : null,
                    enabled = BossMechanics.Enabled,
                    damageScale = BossMechanics.DamageScale,
                    fxRange = BossMechanics.FxRange,
                    hasStone = ZNetScene.instance?.GetPrefab("MMO_NornStone") != null,
                    hasBody = ZNetScene.instance?.GetPrefab("MMO_FallenBody") != null,
                    propProblem = BossMechanicsClient.PropProblem,
                    // the live unit totals by difficulty (solo / five / twenty)
                    bosses = BossMechanics.Data.bosses.Keys.ToDictionary(k => k,
                        k => new { n1 = BossMechanics.CountsFor(k, 1), n5 = BossMechanics.CountsFor(k, 5), n20 = BossMechanics.CountsFor(k, 20) }),
                };
                return true;

            case "mech_state": // the phase timers + what was sent since the last clear
                // The log is copied before the optional clear, so a call that clears still returns
                // the entries it removed.
                var log = BossMechanics.SentLog.ToArray();
                // Only an explicit true clears the log; false or an absent value keeps it.
                if ((bool?)args["clearLog"] == true) BossMechanics.SentLog.Clear();
                result = new
                {
                    paused = BossMechanics.Paused,
                    forcedN = BossMechanics.ForcedN,
                    states = BossMechanics.States.Select(BossMechanics.Describe).ToArray(),
                    standIns = BossMechanics.DescribeStandIns(),
                    sentLog = log,
                    // per-river wet/dry overrides, so a test can drop a player into a known state
                    wet = IreRun.WetOverride.ToDictionary(kv => kv.Key, kv => kv.Value),
                };
                return true;

            case "mech_config": // pause the timers and/or force the party size
                if (args["paused"] != null) BossMechanics.Paused = (bool)args["paused"];
                if (args["n"] != null)
                {
                    // Negative n is clamped to 0, and 0 turns forcing off. Every state's N is then
                    // recomputed: with n=5 all become 5; with n=0, a state with 3 units gets 3 and
                    // one with no units gets 1.
                    BossMechanics.ForcedN = Mathf.Max(0, (int)args["n"]);
                    foreach (var s in BossMechanics.States)
                        s.N = BossMechanics.ForcedN > 0 ? BossMechanics.ForcedN : Mathf.Max(1, s.Units.Count);
                }
                result = new { paused = BossMechanics.Paused, forcedN = BossMechanics.ForcedN };
                return true;

            case "mech_force": // jump one boss straight to a phase type
            {
                // MechState throws unless a key is given and that boss has a live encounter state.
                var state = MechState(args);
                // A missing type is passed on as an empty string, not null.
                result = new { sent = BossMechanics.Force(state, (string)args["type"] ?? ""), state = BossMechanics.Describe(state) };
                return true;
            }

            case "mech_attach": // make a loaded creature an encounter unit
            {
                var creature = FindCreature(args, out var zdoId);
                // Reuses an existing engine, so attaching the same creature twice does not stack a
                // second component.
                var engine = creature.GetComponent<MechTestEngine>() ?? creature.gameObject.AddComponent<MechTestEngine>();
                // The key is required; without it an ArgumentException is thrown.
                engine.Key = (string)args["key"] ?? throw new ArgumentException("key");
                // Home is the creature's position at the moment of attaching.
                engine.Home = creature.transform.position;
                if (args["health"] != null)
                {
                    // scale it first (level health sets MaxHealth), then give it the test HP
                    creature.GetComponent<ZNetView>().GetZDO().Set("ValheimMMO.MechHealth", (float)args["health"]);
                    // Order matters here: the health value goes into the ZDO before SetLevel
                    // re-applies the current level. SetHealth comes last, so the creature starts
                    // at the new maximum rather than the old one.
                    creature.SetLevel(creature.GetLevel());
                    creature.SetHealth(creature.GetMaxHealth());
                }
                if (args["name"] != null)
                    creature.GetComponent<ZNetView>().GetZDO().Set("ValheimMMO.D5.Name", (string)args["name"]);
                // inFight asks BossMechanics whether the key has a fight; attaching an engine
                // alone does not make this true.
                result = new { key = engine.Key, inFight = BossMechanics.Has(engine.Key), unit = Describe(zdoId, creature) };
                return true;
            }

            case "mech_freeze": // pin a creature in place (its AI off) for deterministic hit tests
            {
                var creature = FindCreature(args, out var zdoId);
                var ai = creature.GetBaseAI();
                // on defaults to true; passing false turns the AI back on.
                bool on = (bool?)args["on"] ?? true;
                if (ai != null) ai.enabled = !on;
                var body = creature.GetComponent<Rigidbody>();
                // Zeroing velocity stops the motion the body already has; it does not make the
                // body kinematic.
                if (body != null && !body.isKinematic) body.linearVelocity = Vector3.zero;
                // frozen reports the actual AI state and is false for a creature that has no base
                // AI.
                result = new { frozen = ai != null && !ai.enabled, unit = Describe(zdoId, creature) };
                return true;
            }

            case "mech_reset": // reset one boss's encounter
            {
                var state = MechState(args);
                BossMechanics.Reset(state.Boss);
                result = new { key = state.Key };
                return true;
            }

            case "mech_standin": // spawn or remove a player stand-in (a character generic targeting counts)
            {
                var name = (string)args["name"];
                // Checked in order: removal first, then the dead flag, then spawning. A removal
                // without a name is reported as "all".
                if ((bool?)args["remove"] == true)
                {
                    BossMechanics.RemoveStandIn(name);
                    result = new { removed = name ?? "all" };
                    // break, not return, leads to the shared return true after the switch.
                    break;
                }
                if (args["dead"] != null)
                {
                    BossMechanics.SetStandInDead(name, (bool)args["dead"]);
                    result = new { name, dead = (bool)args["dead"] };
                    break;
                }
                // where: explicit xz (y sampled) or a few steps from a named player
                Vector3 at;
                if (args["x"] != null)
                {
                    // An explicit x needs z too. An explicit y is used as given; otherwise y is
                    // the sampled ground height plus 0.3.
                    at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    at.y = args["y"] != null ? (float)args["y"] : ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
                }
                else
                {
                    var near = OnlineBody((string)args["near"]) ?? throw new InvalidOperationException("no player to stand near");
                    at = near.transform.position + new Vector3((float?)args["dx"] ?? 2f, 0.3f, (float?)args["dz"] ?? 0f);
                }
                var standIn = BossMechanics.AddStandIn(name ?? "Standin", at, (string)args["prefab"]);
                // the stand-in takes on this player's look
                var lookOf = args["lookOf"] != null ? OnlineBody((string)args["lookOf"]) : null;
                if (lookOf != null) BossMechanics.StandInLookOf[name ?? "Standin"] = lookOf.GetComponent<ZNetView>().GetZDO().m_uid;
                result = new { name, unit = Describe(standIn.GetInstanceID(), standIn) };
                break;
            }

            case "mech_hit": // swing at a unit from one side and report what it did
            {
                var state = MechState(args);
                var boss = state.Boss ?? throw new InvalidOperationException("no boss");
                // The boss's forward is flattened to the ground plane. If that leaves almost
                // nothing (squared length under 0.01), world forward is used instead.
                var fwd = boss.transform.forward; fwd.y = 0f; fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                var side = (string)args["side"] ?? "back";
                // The swing point is 3 units in front of or behind the boss; any side other than
                // "front" counts as behind.
                var pos = boss.transform.position + (side == "front" ? fwd : -fwd) * 3f;
                // The hit direction runs level from the swing point toward the boss, so it points
                // into the boss from the chosen side.
                var away = boss.transform.position - pos; away.y = 0f;
                // Stagger defaults to 0, so a hit only staggers when the test asks for it.
                var hit = new HitData { m_point = boss.GetCenterPoint(), m_dir = away.normalized, m_staggerMultiplier = (float?)args["stagger"] ?? 0f };
                // Defaults to 50 slash damage.
                SetHitDamage(ref hit.m_damage, (string)args["type"] ?? "slash", (float?)args["damage"] ?? 50f);
                var attacker = args["from"] != null ? OnlineBody((string)args["from"]) : null;
                if (attacker != null) hit.SetAttacker(attacker);
                // Health is read before and after Damage. dealt is their difference, rounded to
                // one decimal place.
                float before = boss.GetHealth();
                boss.Damage(hit);
                result = new
                {
                    side, hpBefore = Math.Round(before, 1), hpAfter = Math.Round(boss.GetHealth(), 1),
                    dealt = Math.Round(before - boss.GetHealth(), 1), staggered = boss.IsStaggering(),
                    state = BossMechanics.Describe(state),
                };
                break;
            }

            case "mech_use": // press [E] on a prop as an online player or a named stand-in
            {
                string nm = (string)args["name"];
                // The zdo argument is required; an empty or malformed value fails in the parse
                // below.
                string[] z = ((string)args["zdo"] ?? "").Split(':');
                var zdo = new ZDOID(long.Parse(z[0]), uint.Parse(z[1]));
                Character body = BossMechanics.StandIn(nm);
                long peer;
                if (body != null) peer = -Math.Abs(nm.GetStableHashCode()) - 1; // real peers are positive
                else
                {
                    // Otherwise the name must exactly match an online player, whose body and peer
                    // id are used.
                    var online = DungeonServer.OnlinePlayers().FirstOrDefault(p => p.Name == nm) ?? throw new ArgumentException($"no player {nm}");
                    body = online.Body; peer = online.Peer;
                }
                // The phase defaults to 0.
                result = new { used = BossMechanics.UseProp(nm, body, peer, zdo, (int?)args["phase"] ?? 0) };
                break;
            }

            case "mech_wet":
            {
                string who = (string)args["name"] ?? throw new ArgumentException("name");
                // An absent or JSON-null wet removes the override; true or false sets it.
                if (args["wet"] == null || args["wet"].Type == JTokenType.Null)
                    IreRun.WetOverride.Remove(who);     // drop the override — back to the real rain
                else IreRun.WetOverride[who] = (bool)args["wet"];
                // wet is null in the reply when no override is left for that name.
                result = new { name = who, wet = IreRun.WetOverride.TryGetValue(who, out var w) ? (bool?)w : null };
                break;
            }

            case "mech_fire": // set a fire's fuel, remove one, or build one in front of a player
            {
                // set, remove and build are exclusive and checked in that order; the first
                // argument present wins.
                if (args["set"] != null) // set an existing fire's fuel
                {
                    string[] p = ((string)args["set"]).Split(':');
                    var target = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(p[0]), uint.Parse(p[1]))) ?? throw new ArgumentException("no such fire");
                    if (args["fuel"] != null && args["fuel"].Type != JTokenType.Null)
                        target.Set(ZDOVars.s_fuel, (float)args["fuel"]); // null or absent leaves it
                    // Fuel is read back with -1 as the fallback when the ZDO holds no fuel value.
                    result = new { fire = (string)args["set"], fuel = target.GetFloat(ZDOVars.s_fuel, -1f) };
                    break;
                }
                if (args["remove"] != null)
                {
                    string[] p = ((string)args["remove"]).Split(':');
                    // Both numbers of the id must parse, or the removal throws before DestroyZdo
                    // is called.
                    BossMechanics.DestroyZdo(new ZDOID(long.Parse(p[0]), uint.Parse(p[1])));
                    result = new { removed = (string)args["remove"] };
                    break;
                }
                var at = OnlineBody((string)args["near"]) ?? throw new InvalidOperationException("no player");
                // Offsets default to 2 along x and 0 along z; the height is then replaced by the
                // ground height there.
                var pos = at.transform.position + new Vector3((float?)args["dx"] ?? 2f, 0f, (float?)args["dz"] ?? 0f);
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                string prefab = (string)args["prefab"] ?? "fire_pit";
                // A prefab name not found in the scene throws before anything is instantiated.
                var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("no fire prefab"), pos, Quaternion.identity);
                var zdo2 = go.GetComponent<ZNetView>().GetZDO();
                // Fuel defaults to 5.
                zdo2.Set(ZDOVars.s_fuel, (float?)args["fuel"] ?? 5f);
                // Tags the new fire's ZDO under the MechProp key with a fixed test value.
                zdo2.Set("ValheimMMO.MechProp", "testfire|");
                result = new { fire = zdo2.m_uid.ToString(), pos = new[] { pos.x, pos.y, pos.z }, fuel = zdo2.GetFloat(ZDOVars.s_fuel, -1f) };
                break;
            }

            case "mech_buildcheck": // what blocks building here: no-build locations, camp areas, wards
            {
                // With near, the player's full position is used, height included. Otherwise x and
                // z are required and y is sampled from the ground.
                var pos = args["near"] != null
                    ? (OnlineBody((string)args["near"]) ?? throw new InvalidOperationException("no player")).transform.position
                    : new Vector3((float)args["x"], 0f, (float)args["z"]);
                if (args["near"] == null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                // Every blocking reason is collected rather than stopping at the first; lawful is
                // true only when the list stays empty.
                var reasons = new List<string>();
                if (Location.IsInsideNoBuildLocation(pos)) reasons.Add("a no-build location");
                var camp = CampNoBuild.AreaAt(pos);
                if (camp != null) reasons.Add("the no-build area of " + camp.Name);
                // Each ward whose area holds the position adds its own reason, naming where it
                // stands.
                foreach (var other in Access.Wards())
                    if (Access.AreaHolds(other, pos)) reasons.Add("a ward at " + other.transform.position);
                result = new { pos = new[] { pos.x, pos.y, pos.z }, lawful = reasons.Count == 0, blockedBy = reasons.ToArray() };
                break;
            }

            case "mech_client": // what the CLIENT did: the fx log, the sky's current value, hover text, wet, casting
            {
                // The clear happens before the use below, so the returned log holds only entries
                // added after it.
                if ((bool?)args["clear"] == true) BossMechanicsClient.FxLog.Clear();
                object useResult = null;
                if (args["use"] != null) // [E] on a loaded prop
                {
                    string[] p = ((string)args["use"]).Split(':');
                    var go = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(p[0]), uint.Parse(p[1])));
                    var prop = go != null ? go.GetComponent<BossMechanicsClient.BossProp>() : null;
                    // hold is passed to TestUse. The reply is a text message when the instance is
                    // not loaded here or has no BossProp.
                    useResult = prop != null ? (object)new { clicked = prop.TestUse((bool?)args["hold"] == true), hover = prop.GetHoverText() } : "no such prop here";
                }
                var me = Player.m_localPlayer;
                if (me != null && args["stamina"] != null)
                    Traverse.Create(me).Field("m_stamina").SetValue((float)args["stamina"] < 0f ? me.GetMaxStamina() : (float)args["stamina"]); // negative fills it
                if (me != null && args["block"] != null)
                    Traverse.Create(me).Field("m_blocking").SetValue((bool)args["block"]);
                string casting = null;
                if (args["target"] != null)
                {
                    string[] p = ((string)args["target"]).Split(':');
                    var go = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(p[0]), uint.Parse(p[1])));
                    // "not loaded" means no instance of that ZDO exists in this client's scene.
                    casting = go != null ? BossMechanicsClient.CastLine(go.GetComponent<Character>()) : "not loaded";
                }
                // Without a local player, stamina and health read 0 and wet and block read false.
                result = new
                {
                    fxLog = BossMechanicsClient.FxLog.ToArray(),
                    sky = BossMechanicsClient.SkyApplied,
                    keep = EnvMan.instance?.m_debugEnv, // the engine's own forced environment
                    wet = me != null && me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet),
                    use = useResult, casting,
                    stamina = me != null ? Math.Round(me.GetStamina(), 1) : 0,
                    block = me != null && me.IsBlocking(),
                    health = me != null ? Math.Round(me.GetHealth(), 1) : 0,
                };
                break;
            }

            // Unknown commands fall through here with result still null.
            default: return false;
        }
        return true;
    }

    /// <summary>The encounter state of the boss named by <c>key</c>; throws when it is not in a fight.</summary>
    private static BossMechanics.State MechState(JObject args)
    {
        // A missing key throws before any lookup.
        string key = (string)args["key"] ?? throw new ArgumentException("key");
        // A null from StateOf becomes an exception, so callers never receive a null state.
        return BossMechanics.StateOf(key) ?? throw new InvalidOperationException(key + " is not in a fight (pull it first)");
    }

    /// <summary>The mentor harness (mentor_ names): the server state, the [Mentor] config,
    /// start/stop, hand-ins, purchases and the client's view.</summary>
    private static bool TryHandleMentor(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            // Returns the server's own description unchanged.
            case "mentor_server": result = MentorServer.Describe(); break;

            case "mentor_config": // set [Mentor] config keys — each value converted to the entry's own type
            {
                var prev = new Dictionary<string, object>();
                if (args["set"] is JObject set)
                    foreach (var kv in set)
                    {
                        // Only entries in the Mentor section match. An unknown key throws, but
                        // keys earlier in the same call have already been changed by then.
                        var entry = ServerConfig.Entries.FirstOrDefault(x => x.Definition.Section == "Mentor" && x.Definition.Key == kv.Key)
                            ?? throw new ArgumentException("no [Mentor] " + kv.Key);
                        // The old value is saved before being replaced, so the reply can show what
                        // changed.
                        prev[kv.Key] = entry.BoxedValue;
                        // ToObject converts the JSON value to the entry's own type; a value that
                        // cannot convert throws.
                        entry.BoxedValue = kv.Value.ToObject(entry.SettingType);
                    }
                // values lists every Mentor entry after the changes, not only the ones just set.
                result = new { prev, values = ServerConfig.Entries.Where(x => x.Definition.Section == "Mentor")
                    .ToDictionary(x => x.Definition.Key, x => x.BoxedValue) };
                break;
            }

            case "mentor_on": // start mentoring between two players
            {
                // The ok string comes straight from StartMentoring and is returned along with the
                // state after the call.
                string ok = MentorServer.StartMentoring((string)args["name"], (string)args["with"]);
                result = new { ok, state = MentorServer.Describe() };
                break;
            }

            case "mentor_off":
                result = new { stopped = MentorServer.StopMentoring((string)args["name"]) };
                break;

            case "mentor_age": // backdate the mentoring clock and its last-hit clock
                // Omitted clocks are passed as -1.
                result = LevelSync.MentorAge((string)args["name"], (float?)args["since"] ?? -1f, (float?)args["lastHit"] ?? -1f);
                break;

            case "mentor_handin": // the hand-in compute for a mentee's quest
                result = MentorServer.TestHandIn((string)args["mentee"], (string)args["quest"]);
                break;

            case "mentor_set":
                // marks defaults to 0 and resetDay to true.
                result = MentorServer.TestSet((string)args["name"], (int?)args["marks"] ?? 0, (bool?)args["resetDay"] ?? true);
                break;

            case "mentor_grew":
                // grew defaults to true.
                result = MentorServer.TestGrew((string)args["name"], (bool?)args["grew"] ?? true);
                break;

            case "mentor_account":
                // a test client's account — empty clears it
                {
                    string who = (string)args["name"];
                    string acct = (string)args["account"];
                    // A null or empty account removes the test account for that name; any other
                    // value sets it.
                    if (string.IsNullOrEmpty(acct)) MentorServer.TestAccounts.Remove(who);
                    else MentorServer.TestAccounts[who] = acct;
                    result = new { name = who, account = acct };
                    break;
                }

            case "mentor_buy": // a paid grant
                // The state after the purchase is returned along with its result.
                result = new { ok = MentorServer.Buy((string)args["name"], (string)args["id"]) , state = MentorServer.Describe() };
                break;

            case "mentor_client":
                result = new
                {
                    enabled = MentorClient.Enabled, mentoring = MentorClient.Mentoring,
                    marks = MentorClient.Marks, state = MentorClient.State, version = MentorClient.Version,
                    toasts = MentorClient.Toasts.ToArray(), log = MentorClient.Log.ToArray(),
                    vendorOpen = MentorVendorDialog.IsOpen,
                    tag = MentorClient.Tag((string)args["name"] ?? Me.GetPlayerName()),
                    canMentor = MentorClient.CanMentor((int?)args["level"] ?? 1, (string)args["name"] ?? "x"),
                };
                break;

            case "mentor_request":
                MentorClient.Request((string)args["op"], (string)args["arg"]);
                // sent is true whenever Request returns; the reply carries no answer from the
                // server.
                result = new { sent = true };
                break;

            default: return false;
        }
        return true;
    }
}
