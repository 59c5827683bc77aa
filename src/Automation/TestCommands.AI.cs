using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.World;
using ValheimMMO.WowHud;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// <summary>
    /// True when the command is answered entirely up here: this class sees the
    /// main thread and ZNet, which the command-worker commands cannot.
    /// </summary>
    private static bool TryHandleAI(string cmd, JObject args, out object result)
    {
        result = null;
        // Every handled command returns true. Any other name reaches the false below.
        switch (cmd)
        {
            case "test_peace":
                // Stops every creature from attacking, and hands despawn back to vanilla,
                // so a long actor run start and ends from a known state.
                if (args["on"] != null) TestPeace.On = (bool)args["on"];
                // A radius below 5 is raised to 5. Example: 2 becomes 5.
                if (args["radius"] != null) TestPeace.Radius = Mathf.Max(5f, (float)args["radius"]);
                result = new { peace = TestPeace.On, active = TestPeace.Active,
                               radius = TestPeace.Radius, removed = TestPeace.Removed,
                               blocked = TestPeace.Blocked };
                return true;

            case "test_clear_hostiles":
                // Without a radius this clears within the current peace radius.
                result = new { removed = TestPeace.Clear((float?)args["radius"] ?? TestPeace.Radius) };
                return true;

            case "ai_standin":
                // A living creature on the local client, near a player: GetClosestEnemy then
                // returns it to that player's creatures, exactly as for a confused wolf. ZoneSystem
                // keeps it alive because it is a named prefab with health. Nothing is persisted.
                string standinPrefab = (string)args["prefab"] ?? "Wolf";
                GameObject standinKit = ZNetScene.instance.GetPrefab(standinPrefab)
                    ?? throw new ArgumentException("no prefab '" + standinPrefab + "'");
                Vector3 standinSpot;
                if (args["x"] != null)
                    standinSpot = new Vector3((float)args["x"], 0f, (float)args["z"]);
                else
                {
                    Player at = OnlineBody((string)args["near"])
                        ?? throw new InvalidOperationException("no player to stand beside");
                    Vector3 ahead = Quaternion.Euler(0f, (float?)args["angle"] ?? 90f, 0f)
                        * at.transform.forward;
                    // Flattening before normalising keeps a player looking up or down from
                    // shortening the horizontal distance.
                    ahead.y = 0f;
                    standinSpot = at.transform.position + ahead.normalized * ((float?)args["distance"] ?? 3f);
                }
                // An explicit y is used as given. Otherwise the spot sits 0.3 above the ground
                // height.
                standinSpot.y = args["y"] != null ? (float)args["y"]
                    : ZoneSystem.instance.GetGroundHeight(standinSpot) + 0.3f;
                GameObject standinGo = UnityEngine.Object.Instantiate(standinKit, standinSpot,
                    Quaternion.identity);
                Character standin = standinGo.GetComponent<Character>();
                if (standin == null) { ZNetScene.instance.Destroy(standinGo); throw new ArgumentException("not a creature"); }
                // No target of its own, so the picker must choose among the players.
                standin.SetTamed(true);

                // The auto-level gate refuses to scale a rampaging servant — the plot's
                // own henchmen must stay at their written stats. Marking it keeps ITS ai
                // behaviour out of the test while the threat ladder still answers for it.
                MobLevels.MarkSummoned(standin);
                standin.SetMaxHealth(100000f);
                standin.SetHealth(100000f);

                // So that mere placement cannot die. Threat does not read damage
                // modifiers, so the test's one hit — dealt in spell colours — still
                // registers however strong this is.
                var takeNoDamage = HitData.DamageModifier.Immune;
                standin.m_damageModifiers = new HitData.DamageModifiers
                {
                    m_blunt = takeNoDamage, m_slash = takeNoDamage, m_pierce = takeNoDamage,
                    m_chop = takeNoDamage, m_pickaxe = takeNoDamage, m_fire = takeNoDamage,
                    m_frost = takeNoDamage, m_lightning = takeNoDamage, m_poison = takeNoDamage,
                    m_spirit = takeNoDamage,
                };

                // A local object has no ZNetView and no owner, so no AI ever drives it, and
                // a named creature would wait there for its first breath to create one:
                // seventeen seconds in a live run since the run opened, on the machine that
                // telegraphed worldwide. A stand-in IS a creature this client simulates; the
                // switch its owner's native AI keys on is the metadata MobState already
                // drives from, so the threat ladder assumes it as any other creature's.
                BaseAI standinAi = standin.GetBaseAI();
                // The AI stays off until ai_freeze is sent without "on" or with on:false, which
                // switches it back on.
                if (standinAi != null) standinAi.enabled = false;
                // Keyed by the same instance id that Describe reports, so later commands can name
                // this creature by that id.
                Spawned[standinGo.GetInstanceID()] = standin;

                result = Describe(standinGo.GetInstanceID(), standin);
                return true;

            case "aggro_test":
                // Lets the next command open despite the rule — the way to stage a wound or
                // an arrival mid-shield without the gate swallowing its own scaffolding.
                AggroRules.TestOpen = (bool?)args["on"] ?? true;
                result = new { open = AggroRules.TestOpen };
                return true;

            case "threat_state":
                // The threat runtime's view of a creature, as Describe encoded it — so the
                // build_id tag the C# code acts on is asserted against the JSON the controller
                // publishes, not against a second reading of the same field.
                Character threatBody = FindCreature(args, out _);
                result = CreatureAI.Describe(threatBody);
                return true;

            case "threat_event":
                // Tick 8's twin in assertable form: inject a damage, heal, taunt, or raw
                // entry, read back the winning table row through the runtime, and the table's
                // state — so the lifecycle outcome and the build_id the observation carries
                // are both asserted end to end through the Harmony patches, not beside them.
                Character threatBody2 = FindCreature(args, out _);
                string kind = (string)args["kind"] ?? "damage";
                Character by = Actor(args, "by", "byZdo");
                // Each kind reads its own actors. Healed stays 0 for every kind but heal.
                float amount = (float?)args["amount"] ?? 100f;
                int healed = 0;
                switch (kind)
                {
                    case "damage":
                        Character dmgTarget = threatBody2;
                        Character dmgSource = by ?? throw new ArgumentException("by");
                        Threat.OnDamage(dmgTarget, dmgSource, amount);
                        break;
                    case "heal":
                        Character healer = by ?? throw new ArgumentException("by");
                        Character healee = Actor(args, "healed", "healedZdo") ?? throw new ArgumentException("healed");
                        healed = Threat.OnHeal(healer, healee, amount);
                        break;
                    case "taunt":
                        Character tauntVictim = threatBody2;
                        Character taunter = by ?? throw new ArgumentException("by");
                        Threat.Taunt(tauntVictim, taunter);
                        break;
                    case "raw":
                        Character rawVictim = threatBody2;
                        Character rawSource = by ?? throw new ArgumentException("by");
                        Threat.Add(rawVictim, rawSource, amount);
                        break;
                    case "forget":
                        Threat.Forget(threatBody2);
                        break;
                    default:
                        throw new ArgumentException("kind: damage | heal | taunt | raw | forget");
                }
                // The tick evaluates on its own clock; assert on the evaluation's answer, not
                // the clock. Forcing the gate shut is also what lets a forget read back as a
                // deliberate evaluation rather than staleness.
                var threatFx = Threat.Of(threatBody2);
                if (threatFx != null) threatFx.NextEval = 0f;
                Character topNow = Threat.Top(threatBody2);
                // A player is named, any other creature is given by its ZDOID, and an empty table
                // gives null.
                result = new { healed, top = topNow is Player tp ? tp.GetPlayerName()
                             : topNow != null ? topNow.GetZDOID().ToString() : null,
                             descriptor = CreatureAI.Describe(threatBody2) };
                return true;

            case "threat_frame":
                // Tick 17's frame text, asserted as the string the panel will show — the
                // contract the product reads, not a second reading of the same table.
                Character threatFrameBody = FindCreature(args, out _);
                TargetTracker.Select(threatFrameBody);
                // Standing is read for this client's own player.
                Threat.Standing(threatFrameBody, Me.GetZDOID(), out bool framed, out int position);
                result = new { frame = Threat.FrameLine(threatFrameBody, Me),
                               target = UnitFrames.TargetThreatText, framed, position,
                               evading = CreatureAI.IsEvading(threatFrameBody) };
                return true;

            case "player_noise":
                // Measured ON the client runs — the seam that alerted creatures never
                // publishes what they heard — so the measurement cannot be published. This
                // also lands the throttled carry on the ZDO's eighth slot, which is what
                // the core's interception bridge gates on: the broken-stealth window must
                // be open for its duration or the oath stays in force, because a window
                // that closes early is a moment that never arrives.
                Me.AddNoise((float?)args["range"] ?? 40f);
                result = new { noise = Math.Round(Me.GetNoiseRange(), 1) };
                return true;

            case "ai_config":
                // A SERVER setting, so it is read on the server's disk and pushed: the live
                // value reaches the clients through the server's config watcher, and nothing
                // on this machine is what the test measures — the ServerSync block said it.
                // The previous value of each key is remembered, so the test puts it back.
                if ((bool?)args["reset"] == true)
                {
                    // Reset runs before set, so a call carrying both restores the originals first
                    // and then records them afresh as the values the next reset returns to.
                    foreach (var was in AiConfigSaved)
                        FindEntry(was.Key).BoxedValue = was.Value;
                    AiConfigSaved.Clear();
                }
                if (args["set"] is JObject aiSettings)
                    foreach (var setting in aiSettings.Properties())
                    {
                        var entry = FindEntry(setting.Name);
                        // Only the first change of a key is recorded, so repeated sets within a
                        // test still restore the value from before the test.
                        if (!AiConfigSaved.ContainsKey(setting.Name))
                            AiConfigSaved[setting.Name] = entry.BoxedValue;
                        // A value that does not convert to the entry's type throws here. Keys
                        // earlier in the same call are already changed and remembered, so a later
                        // reset still restores them.
                        entry.BoxedValue = setting.Value.ToObject(entry.SettingType);
                    }
                // What the next Tick acts on and the description echoes — so a test that
                // sets a value reads back the value that took effect, not its own echo.
                result = ServerConfig.Entries
                    .Where(e => e.Definition.Section == "Threat"
                             || e.Definition.Section == "CreatureAI"
                             || e.Definition.Key == "MeleeAssistAngle"
                             || e.Definition.Key == "MeleeReachHeight")
                    .ToDictionary(e => e.Definition.Section + "." + e.Definition.Key,
                                  e => e.BoxedValue);
                return true;

            case "ai_freeze":
                // Locating the creature's own controller on this client: the run drives
                // the NATIVE AI (the real pursuit the cache-5 capture beats), which would
                // run away during the node PROCESSING — `on` freezes it in place so the
                // gameplay always re-reads the body.
                BaseAI freezeAi = FindCreature(args, out _).GetBaseAI();
                // Omitting "on" unfreezes. A creature with no BaseAI always reports frozen:false.
                if (freezeAi != null) freezeAi.enabled = !((bool?)args["on"] ?? false);
                result = new { frozen = freezeAi != null && !freezeAi.enabled };
                return true;

            case "ai_move":
                // Position and zero momentum, standing on the client — a creature left falling
                // overshoots the slab before the next read of it, and a one-tile-tall approach
                // is exactly what a mid-fall position does not clear.
                {
                    Character movee = FindCreature(args, out _);
                    Vector3 spot = args["x"] != null
                        ? new Vector3((float)args["x"], 0f, (float)args["z"])
                        : movee.transform.position + new Vector3((float?)args["dx"] ?? 0f, 0f, (float?)args["dz"] ?? 0f);
                    // Example: with only dx = 2 the creature moves 2 m along x and is set 0.3
                    // above the ground there, even if it was standing on a perch.
                    spot.y = args["y"] != null ? (float)args["y"]
                        : ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
                    movee.transform.position = spot;
                    Rigidbody fallen = movee.GetComponent<Rigidbody>();
                    if (fallen != null)
                    {
                        fallen.position = spot;
                        // A kinematic body is moved by its position alone. Only a simulated body
                        // has its momentum cleared.
                        if (!fallen.isKinematic) fallen.linearVelocity = Vector3.zero;
                    }
                    result = CreatureAI.Describe(movee);
                }
                return true;

            case "arrival":
                // The local client alone OPENS a window on another player's body — the only
                // way to place one on a machine where the host is a dedicated server the test
                // cannot drive. `grant` plays the owner's echo as well, so this single copy
                // also proves the echo path resolves.
                Player arrivalTarget = OnlineBody((string)args["name"]) ?? throw new ArgumentException("no such player here");
                ZNetView arrivalZnv = arrivalTarget.GetComponent<ZNetView>();
                if ((bool?)args["grant"] == true)
                    AggroRules.Grant(arrivalTarget.GetZDOID(), arrivalZnv.GetZDO().GetOwner(), "test");
                if ((bool?)args["end"] == true)
                    AggroRules.End(arrivalTarget.GetZDOID(), "test");
                result = new { remainingS = Math.Round(AggroRules.Protected(arrivalTarget), 1),
                               lines = AggroRules.Log.ToArray() };
                return true;

            case "arrival_client":
                // THIS client's own view — it reads the ZDO it holds itself, so a second
                // process can prove the mirror arrived rather than assume it.
                if ((bool?)args["request"] == true) AggroRules.RequestArrival();
                result = new { localLeftS = Math.Round(AggroRules.LocalLeft, 1) };
                return true;

            case "ai_reach":
            {
                // The reach decision over the live objects — WHERE it runs, which is the
                // point: the offline suite carries an agreement copy, and only this asserts
                // that the product's own code makes the choice.
                var creature = FindCreature(args, out _);
                // The no-path flag persists for later checks until a call sets it again.
                if (args["noPath"] != null) CreatureAI.NoPathForTest = (bool)args["noPath"];
                string who = (string)args["target"];
                // The target is matched by exact player name among all players.
                Player target = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == who)
                    ?? throw new ArgumentException("no player " + who);
                result = new
                {
                    out_ = CreatureAI.OutOfReach(creature, creature.GetBaseAI(), target),
                    noPath = CreatureAI.NoPathForTest,
                    xz = Utils.DistanceXZ(creature.transform.position, target.transform.position),
                    dy = target.transform.position.y - creature.transform.position.y,
                };
                return true;
            }

            case "ai_perch":
            {
                // A climb the creature cannot make, built through the product's own
                // build instruction — the same seam the settlement builder calls.
                if ((bool?)args["remove"] == true)
                {
                    int n = 0;
                    foreach (ZNetView piece in PerchPieces)
                        if (piece != null && piece.IsValid())
                        {
                            // The placement pass earns ownership on another client's view,
                            // and that ownership lives only in this client's memory.
                            piece.ClaimOwnership();
                            ZNetScene.instance.Destroy(piece.gameObject);
                            n++;
                        }
                    // The list is emptied even for pieces that were skipped, so a second remove
                    // reports zero.
                    PerchPieces.Clear();
                    result = new { removed = n };
                    return true;
                }
                Vector3 spotP;
                if (args["x"] != null) spotP = new Vector3((float)args["x"], 0f, (float)args["z"]);
                else
                {
                    Player from = OnlineBody((string)args["near"]) ?? throw new InvalidOperationException("no player");
                    Vector3 ahead = from.transform.forward; ahead.y = 0f;
                    spotP = from.transform.position + ahead.normalized * ((float?)args["distance"] ?? 4f);
                }
                result = BuildPerch(spotP, (float?)args["height"] ?? 4f, (string)args["prefab"]);
                return true;
            }

            case "ai_log":
                // The gameplay layer's own log, with the counts a report must carry: what it
                // said about each escalation and each relocation, and the table as it stands.
                result = new { entries = CreatureAI.Log.ToArray(), threats = Threat.Count,
                               assists = SlopeCombat.LastAssist };
                // The result is built before the clear, so the returned entries include the ones
                // just removed.
                if ((bool?)args["clear"] == true){ CreatureAI.Log.Clear(); SlopeCombat.LastAssist = ""; }
                return true;

            case "aggro_check":
            {
                // The rule's verdict over the live objects — it runs HERE, client-side, where
                // the real ZDOs and the real aggro patches are. The offline suite alone could
                // only ever test a local re-statement of it.
                var creature = FindCreature(args, out _);
                Player target = OnlineBody((string)args["target"])
                    ?? throw new ArgumentException("no such player here");
                bool allows = AggroRules.Allows(creature, creature.GetBaseAI(), target, out string reason);
                int gap = AggroRules.LevelGap(creature, target);
                result = new
                {
                    playerLevel = AggroRules.PlayerLevel(target),
                    creatureLevel = MobLevels.EffectiveLevel(creature),
                    gap,
                    factor = Math.Round(AggroRules.RangeFactor(gap), 2),
                    viewRange = creature.GetBaseAI()?.m_viewRange,
                    distance = Math.Round(Vector3.Distance(creature.transform.position, target.transform.position), 1),
                    allows,
                    reason,
                    allowedNowS = Math.Round(AggroRules.Protected(target), 1),
                    canSense = creature.GetBaseAI() != null && creature.GetBaseAI().CanSenseTarget(target),
                    creatureTarget = (creature.GetBaseAI() as MonsterAI)?.GetTargetCreature() is Player p ? p.GetPlayerName() : null,
                    canSee = creature.GetBaseAI() != null && creature.GetBaseAI().CanSeeTarget(target),
                    canHear = creature.GetBaseAI() != null && creature.GetBaseAI().CanHearTarget(target),
                    stealth = Math.Round(target.GetStealthFactor(), 2),
                    noise = Math.Round(target.GetNoiseRange(), 1),
                    visibleAngle = Math.Round(Vector3.Angle(target.transform.position - creature.transform.position, creature.transform.forward), 0),
                    alerted = creature.GetBaseAI()?.IsAlerted() ?? false,
                    creatureOwner = creature.IsOwner(),
                    testPeace = TestPeace.On,
                };
                return true;
            }

            case "creature_target":
            {
                // Preparation applied to a REAL creature reference — commanding one
                // standin's controller from another reads the wrong object, so the live
                // chase maneuver must run where the creature AND its controller are.
                Character live = FindCreature(args, out _);
                string onWho = (string)args["target"];
                // An empty name or "local" means this client's own player.
                Player victim = string.IsNullOrEmpty(onWho) || onWho == "local"
                    ? Me : OnlineBody(onWho) ?? throw new ArgumentException("no such player here");
                MonsterAI ai = live.GetComponent<MonsterAI>() ?? throw new ArgumentException("not a MonsterAI creature");
                // Facing the victim first: the artifact's player-side fix reads the creature's
                // forward to project, and a literal zero vector projects to itself — the old
                // engagement gate measured the term that stayed zero, so an unfaced creature
                // settled as if in front of its target.
                Vector3 toward = victim.transform.position - live.transform.position;
                toward.y = 0f;
                // Anything closer than 10 cm horizontally leaves facing unchanged, since a zero
                // vector has no look direction.
                if (toward.sqrMagnitude > 0.01f)
                    live.transform.rotation = Quaternion.LookRotation(toward.normalized);
                DungeonMobs.SetTarget(live, victim);
                result = new { owner = live.IsOwner(), target = (ai.GetTargetCreature() as Player)?.GetPlayerName(), alerted = ai.IsAlerted() };
                return true;
            }

            case "slope_state":
                // Behaviour 2's own record of THIS CLIENT's swings: every PlanMetadata it sent,
                // and the strike's direction as HitData carries it. LAST is read by the runs
                // around a swing; total is the total since this Jotunn load, which out-lasts
                // any one test's run.
                if (args["off"] != null) SlopeCombat.TestOff = (bool)args["off"];
                result = new { last = SlopeCombat.LastAssist, off = SlopeCombat.TestOff };
                return true;

            case "ai_swing":
                // Drives the local player's real melee attack against a named target,
                // at THIS client's seam: StartAttack is where an attack leaves a body, so
                // Harmony sees the same call an input produced. `assist` turns the whole
                // behaviour off for one swing — the A/B witness that the change is what
                // connected: same facing, same weapon, same body contact, and only the
                // direction rule removed.
                {
                    Character creature = FindCreature(args, out _);
                    Player self = Me;
                    // The null-lifted negation maps a missing "assist" to false, so the assist
                    // stays on unless the caller sends assist:false, which turns it off for this
                    // swing and the ones after it until a later command changes it.
                    SlopeCombat.TestOff = !(bool?)args["assist"] ?? false;

                    // Cleared before the swing so the value returned afterwards can only come from
                    // this swing.
                    SlopeCombat.LastAssist = "";
                    // Facing first: this is the step that reproduced the regression, since a
                    // swing the player aims always drew its own direction.
                    Vector3 toward = creature.transform.position - self.transform.position;
                    toward.y = 0f;
                    if (toward.sqrMagnitude > 0.01f)
                    {
                        self.SetLookDir(toward.normalized);          // look dir follows mouse while active
                        var selfBody = self.GetComponent<Rigidbody>(); // so must every pose the engine reads
                        self.transform.rotation = Quaternion.LookRotation(toward.normalized);
                        if (selfBody != null) selfBody.rotation = self.transform.rotation; // the engine reads the BODY's rotation
                    }
                    // Selected too, since Combat reads the selection for the primary attack
                    // and the local player's own target for the secondary.
                    TargetTracker.Select(creature);
                    // Without "secondary" this is the primary attack.
                    bool swung = self.StartAttack(creature, (bool?)args["secondary"] ?? false);
                    result = new
                    {
                        swung,
                        weapon = self.GetCurrentWeapon()?.m_shared.m_name,
                        contactY = Math.Round(creature.transform.position.y - self.transform.position.y, 2),
                        contactXz = Math.Round(Utils.DistanceXZ(creature.transform.position, self.transform.position), 2),
                    };
                    return true;
                }

            case "threat_self":
            {
                // Forcing on THIS client is what the artifact diagnosed: without
                // it, a locally on a late recompute left pursuit picking at the actor's flat
                // detection radius while every on the server read the written one.
                Player mine = Me;
                // The override is static, so it stays in force for later commands until another
                // override replaces it.
                if (args["override"] != null) CreatureAI.ModOverride = (float)args["override"];
                ZNetView myView = mine.GetComponent<ZNetView>();
                // The ZDO is written only by the body's owner through a valid view. An override of
                // zero or less publishes the computed modifier instead.
                if (args["override"] != null && myView != null && myView.IsValid() && myView.IsOwner())
                    // Authority is the body's owner, so only we can author our own number.
                    myView.GetZDO().Set("ValheimMMO.ThreatMod", CreatureAI.ModOverride > 0f ? CreatureAI.ModOverride : CreatureAI.ComputeModifier(mine));
                result = new { computed = CreatureAI.ComputeModifier(mine), forced = CreatureAI.ModOverride,
                               published = myView != null && myView.IsValid() ? Math.Round(myView.GetZDO().GetFloat("ValheimMMO.ThreatMod", 1f), 2) : 1.0 };
                return true;
            }
        }
        // False tells the caller to look for the command among the other handlers.
        return false;
    }

    /// <summary>
    /// A party member standing here, OR the pose-slaved exemplar a remote one appears as
    /// (tick 17): the local player takes the place of a creature's target and of its
    /// chase attacker, and a fixture names the remote member by character name.
    /// </summary>
    private static Character Actor(JObject args, string nameKey, string zdoKey)
    {
        // The id key wins over the name key when both are sent.
        if (args[zdoKey] != null)
        {
            // A body — the esteem IDENTITY half of an attacker passed by animal instead.
            var parts = ((string)args[zdoKey]).Split(':');
            // The id must be "number:number". Anything else makes the parse throw, and an id with
            // no live instance here is rejected.
            var byGo = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
            return byGo != null ? byGo.GetComponent<Character>()
                : throw new ArgumentException($"no character {args[zdoKey]} here");
        }
        // With neither key present this is null, and each event kind that needs the actor throws
        // its own key name. Forget needs none.
        return args[nameKey] == null ? null
            : OnlineBody((string)args[nameKey])
              ?? throw new ArgumentException($"no player {args[nameKey]} here");
    }

    private static ConfigEntryBase FindEntry(string sectionKey)
    {
        string[] parts = sectionKey.Split('.');
        return ServerConfig.Entries.FirstOrDefault(e =>
                   e.Definition.Section == parts[0] && e.Definition.Key == parts[parts.Length - 1])
               ?? throw new ArgumentException("no setting " + sectionKey);
    }

    /// <summary>Builds single pieces straight up to <paramref name="height"/>, measuring each one's own top.</summary>
    private static object BuildPerch(Vector3 at, float height, string prefabName)
    {
        // A piece with legs so a creature can stand on it and be seen doing it.
        GameObject piece = (prefabName != null ? new[] { prefabName } : new[] { "stone_floor_2x2", "wood_floor" })
            .Select(n => ZNetScene.instance.GetPrefab(n)).FirstOrDefault(p => p != null)
            ?? throw new ArgumentException("no piece prefab to build with");

        // Each piece is ABOVE the one below it and has no collider yet, so its footprint
        // has to be measured after it exists — this is the multi-floor build made explicit.
        float floorY = ZoneSystem.instance.GetGroundHeight(at);
        float top = floorY;
        int placed = 0;
        // Stops once the top is within 5 cm of the requested height, or after 40 pieces, so a very
        // thin piece cannot loop forever and the tower may then fall short. Example: 1 m pieces
        // and height 4 give four pieces.
        while (top < floorY + height - 0.05f && placed < 40)
        {
            // Placed at the running top with no rotation, then lifted below so its lowest collider
            // rests there.
            GameObject go = UnityEngine.Object.Instantiate(piece, new Vector3(at.x, top, at.z), Quaternion.identity);

            // Else the flat ground lifts the next course, and a "4 m" perch measured 6.4 m.
            var gravity = go.GetComponent<WearNTear>();
            if (gravity != null) gravity.m_noSupportWear = true;

            // Colliders only report the new transform after a sync, so the bounds read next would
            // otherwise still describe the previous position.
            Physics.SyncTransforms();
            Bounds b = Bounds(go);
            // The bounds were taken before the move, so the shift is added back when reading the
            // top. Example: top 10, bounds min 9.8 and max 10.2 give rest 0.2, the piece rises 0.2
            // and the next top is 10.4.
            float rest = top - b.min.y;
            go.transform.position += Vector3.up * rest;   // bottom now exactly at `top`
            Physics.SyncTransforms();
            top = b.max.y + rest;                         // top of the piece as placed

            // Tracked while it exists — after the placement pass ownership is NOT ours,
            // so a cleanup of Spawned would rightly refuse to touch it.
            ZNetView placedView = go.GetComponent<ZNetView>();
            // Only pieces with a ZNetView are tracked, so remove reaches no other kind.
            if (placedView != null) PerchPieces.Add(placedView);
            placed++;
        }
        return new { prefab = piece.name, pieces = placed, floor = Math.Round(floorY, 2),
                     at = new[] { Math.Round(at.x, 2), Math.Round(top, 2), Math.Round(at.z, 2) } };
    }

    private static Bounds Bounds(GameObject go)
    {
        // Trigger colliders bear no weight, so they must not set where the next piece rests.
        var cols = go.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
        // A piece with no solid collider counts as a 1 m box around its pivot. Example: placed at
        // top 2, min is 1.5, rest 0.5, the pivot moves to 2.5 and the next top is 3, so each such
        // piece adds exactly 1 m.
        if (cols.Length == 0) return new Bounds(go.transform.position, Vector3.one);
        Bounds b = cols[0].bounds;
        foreach (var c in cols.Skip(1)) b.Encapsulate(c.bounds);
        return b;
    }
}
