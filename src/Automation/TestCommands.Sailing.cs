/*
 * Answers the sailing and sail-race harness commands by name and returns an anonymous object for
 * each, built from the sailing client, server, catalog, HUD and race types. TryHandleSailing
 * handles the sailing names and passes any other name to TryHandleSailRace, which returns false
 * when it does not know the name either, so the caller can try other handlers. Commands that act
 * on a live ship take a "zdo" id of the form "a:b". FindShip resolves it and yields null when the
 * object is gone or is not a ship, and those handlers then reply with gone instead of throwing.
 * Bad or missing arguments, and server-only commands run without an active server, throw instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Npcs;
using ValheimMMO.Professions;
using ValheimMMO.Quests;
using ValheimMMO.Sailing;
using ValheimMMO.Server;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true with result set when cmd is one of the sailing commands here, and otherwise
        /// returns whatever TryHandleSailRace returns for the same arguments.
        /// </summary>
        private static bool TryHandleSailing(string cmd, JObject args, out object result)
        {
            // The out parameter must be assigned on every path, and each case overwrites it before
            // returning true.
            result = null;
            switch (cmd)
            {
                case "sail_state":
                    // Server-only rigs have no local player; they get the server's state alone
                    // rather than client fields read off null.
                    result = Player.m_localPlayer != null || !TestBridge.IsServer
                        ? (object)new
                        {
                            // The combined form is also used on a client that has no local player
                            // yet, so gold falls back to 0 there. The server block is null unless
                            // SailingServer is active on this peer.
                            client = SailingClient.State(),
                            gold = Player.m_localPlayer != null ? Currency.Gold.Get(Player.m_localPlayer) : 0L,
                            harbour = HarbourMasterDialog.IsOpen,
                            upgrade = ShipUpgradeDialog.IsOpen,
                            shown = ShipHud.Shown,
                            lines = ShipHud.Lines.ToArray(),
                            server = SailingServer.Active ? SailingServer.State() : null,
                        }
                        : SailingServer.State();
                    return true;

                case "sail_grant":
                    // Granting goes through the server alone, so a pure client refuses before
                    // touching any state.
                    if (!SailingServer.Active) throw new InvalidOperationException("sailing: run this on the server (or the host)");
                    // With no name the first player's name is used, and a missing tier becomes 0.
                    result = SailingServer.AdminGrant((string)args["name"] ?? FirstPlayerName(), (int?)args["tier"] ?? 0);
                    return true;

                case "sail_learn":
                {
                    // The harness teacher: default rules, no proximity gate, default pay.
                    var tier = SailingCatalog.Tier((int?)args["tier"] ?? 1)
                        ?? throw new ArgumentException("tier 1-3");
                    // A missing tier means tier 1, and SailingCatalog.Tier returning null turns
                    // into the "tier 1-3" ArgumentException. Gold is read after Learn, so it shows
                    // the balance left once any payment is taken.
                    result = new { status = SailingClient.Learn(Me, tier), gold = Currency.Gold.Get(Me) };
                    return true;
                }

                case "sail_raw_learn":
                    // No proximity gate, caller-chosen price and pay.
                    SailingClient.RawLearn(Me, (int?)args["tier"] ?? 1,
                        (long?)args["price"] ?? 0L, (bool?)args["pay"] ?? true);
                    // Defaults are tier 1, price 0 and pay true. The gold read afterwards lets a
                    // harness check whether the chosen price was actually taken.
                    result = new { ok = true, gold = Currency.Gold.Get(Me) };
                    return true;

                case "sail_skill":
                    // A missing skill sets 0.
                    SailingClient.SetSkill(Me, (float?)args["skill"] ?? 0f);
                    // The skill is read back through both SailingClient and Crafting's "Sailing"
                    // entry, so a harness can see whether the two views agree after the set.
                    result = new { skill = SailingClient.Skill(Me), crafting = Crafting.Skill(Me, "Sailing") };
                    return true;

                case "sail_gain":
                {
                    // The skill is captured before Gain so the reply holds both ends of one gain.
                    // For example, before 10 with a returned progress shows the step, and skill
                    // the new value.
                    var before = SailingClient.Skill(Me);
                    // Defaults are 100 metres sailed as captain.
                    var progress = SailingClient.Gain(Me, (float?)args["metres"] ?? 100f,
                        (bool?)args["captain"] ?? true);
                    result = new { before, progress, skill = SailingClient.Skill(Me),
                        cap = SailingCatalog.Cap(SailingClient.Tier) };
                    return true;
                }

                case "sail_factors":
                {
                    // The scaling, read out at given values, without a ship to sail or a crew to pay.
                    var skill   = (float?)args["skill"] ?? 0f;
                    // Missing values default to skill 0, no crew standing, none seated and no
                    // burst.
                    var standing = (int?)args["standing"] ?? 0;
                    var seated  = (int?)args["seated"] ?? 0;
                    result = new
                    {
                        speed     = SailingCatalog.SpeedFactor(skill, standing, seated,
                                       (bool?)args["burst"] ?? false),
                        crew      = SailingCatalog.CrewBonus(standing, seated),
                        health    = SailingCatalog.HealthFactor(skill),
                        explore   = SailingCatalog.ExploreFactor(skill),
                        wave      = SailingCatalog.WaveFactor(skill),
                        easeAt    = SailingCatalog.WindEase(skill),
                        windAngle = SailingCatalog.WindAngleFactor(-1f, SailingCatalog.WindEase(skill)),
                        maxSpeed  = SailingCatalog.GainPer100(skill),
                        // The caps, and the numbers the anti-cheat holds movement against.
                        maxSpeedFactor = SailingCatalog.MaxSpeedFactor,
                        maxShipSpeed   = SailingCatalog.MaxShipSpeed,
                        moveLimit      = AntiCheat.MoveLimit,
                        expectedMaxSpeed = AntiCheat.ExpectedMaxSpeed,
                    };
                    return true;
                }

                // Reports the ShipInfo snapshot of the object FindObject selects, and throws "not
                // a ship" when it carries no Ship component.
                case "sail_ship":
                {
                    var ship = FindObject(args).GetComponent<Ship>()
                        ?? throw new ArgumentException("not a ship");
                    result = ShipInfo(ship);
                    return true;
                }

                case "sail_take":
                {
                    // Reset the client fields: the answer must be this call's, not a leftover.
                    SailingClient.LastMessage = "";
                    SailingClient.LastDeny = "";
                    var go = FindShip(args);
                    // A ship that has despawned or is unloaded is reported as gone rather than
                    // raised as an error.
                    if (go == null) { result = new { attached = false, gone = true }; return true; }
                    // Taking the helm needs a ShipControlls somewhere under the ship, or the
                    // command throws "no helm".
                    var hook = go.GetComponentInChildren<ShipControlls>()
                        ?? throw new ArgumentException("no helm");

                    // raw: RequestControl straight to the ship, skipping the client's own gates.
                    if ((bool?)args["raw"] ?? false)
                        go.GetComponent<ZNetView>().InvokeRPC("RequestControl", Me.GetPlayerID());
                    else
                        hook.Interact(Me, false, false);

                    // Read after the request, so ship is the uid of whatever ship Me now stands
                    // on, or null when on none.
                    var ship = Me.GetStandingOnShip();
                    // distance is rounded to 2 places, or -1 when the helm has no attach point.
                    // Set beside maxRange, it lets a harness separate a range refusal from other
                    // denials.
                    result = new
                    {
                        sent = true,
                        message = SailingClient.LastMessage,
                        ship = ship == null ? null : ship.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString(),
                        distance = hook.m_attachPoint != null
                            ? Math.Round(Vector3.Distance(Me.transform.position, hook.m_attachPoint.position), 2) : -1,
                        maxRange = hook.m_maxUseRange,
                        encumbered = Me.IsEncumbered(),
                    };
                    return true;
                }

                case "sail_order":
                {
                    var go = FindShip(args);
                    if (go == null) { result = new { attached = false, gone = true }; return true; }
                    // Orders go as RPCs on the ship's ZNetView, so they reach whichever peer owns
                    // the ship.
                    var z = go.GetComponent<ZNetView>();
                    switch ((string)args["op"])
                    {
                        case "forward":  z.InvokeRPC("Forward"); break;
                        case "backward": z.InvokeRPC("Backward"); break;
                        case "stop":     z.InvokeRPC("Stop"); break;
                        // The rudder carries the caller's value, or 0 when none is given.
                        case "rudder":   z.InvokeRPC("Rudder", (float?)args["value"] ?? 0f); break;
                    }
                    // sent only records that the switch ran; the ship's reaction must be read back
                    // with sail_ship.
                    result = new { sent = true };
                    return true;
                }

                case "sail_board":
                {
                    var go = FindShip(args);
                    // A missing ship gives gone with no other fields.
                    if (go == null) { result = new { gone = true }; return true; }
                    var hook = go.GetComponentInChildren<ShipControlls>()
                        ?? throw new ArgumentException("no helm");
                    var body = go.GetComponent<Rigidbody>();
                    // Ownership is read once and used both for the freeze gate and in the reply.
                    var owner = go.GetComponent<ZNetView>().IsOwner();

                    // Only the owner's simulation may be frozen.
                    if (((bool?)args["freeze"] ?? false) && owner && body != null)
                    {
                        // Linear velocity is set only on non-kinematic bodies, since Unity does
                        // not support setting it on kinematic ones; angular velocity is cleared
                        // either way.
                        if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                    }

                    // The player is placed at the helm's attach point, or at the ship's origin
                    // when it has none, then lifted 0.4 units. For example, an attach point at y
                    // 10 gives a seat at y 10.4.
                    var seat = hook.m_attachPoint != null ? hook.m_attachPoint.position : go.transform.position;
                    seat += Vector3.up * 0.4f;

                    // Both the player's rigidbody and transform are moved so physics and rendering
                    // start from the same point.
                    var ccBody = Me.GetComponent<Rigidbody>();
                    ccBody.position = seat;
                    // The player takes on the ship's velocity so the deck does not slide out from
                    // under a body that starts at rest; with no ship body it is zero.
                    ccBody.linearVelocity = body != null ? body.linearVelocity : Vector3.zero;
                    Me.transform.position = seat;

                    result = new
                    {
                        attached = false,            // a body on the deck is not a rider
                        owner,
                        position = new[] { seat.x, seat.y, seat.z },
                        distance = hook.m_attachPoint != null
                            ? Math.Round(Vector3.Distance(Me.transform.position, hook.m_attachPoint.position), 2) : -1,
                        maxRange = hook.m_maxUseRange,
                    };
                    return true;
                }

                case "sail_release":
                    // StopDoodadControl runs only when a controller is held, and the reply reads
                    // IsAttached afterwards to confirm the player came off.
                    if (Me.GetDoodadController() != null) Me.StopDoodadControl();
                    result = new { attached = Me.IsAttached() };
                    return true;

                case "sail_nudge":
                    // The reply carries whatever message PushOff returns.
                    result = new { message = SailingClient.PushOff(Me) };
                    return true;

                case "sail_burst":
                    // Stamina afterwards shows what the burst took from the pool.
                    result = new { message = SailingClient.RowBurst(Me), stamina = Me.GetStamina() };
                    return true;

                case "sail_cooldowns":
                    // Fake the clocks expired, so a harness proves the server's
                    // denials rather than racing the client's own send gate.
                    Traverse.Create(typeof(SailingClient)).Field("_nextNudge").SetValue(0f);
                    Traverse.Create(typeof(SailingClient)).Field("_nextBurst").SetValue(0f);
                    result = new { reset = true };
                    return true;

                case "sail_owner":
                {
                    var go = FindShip(args);
                    if (go == null) { result = new { gone = true }; return true; }
                    var z = go.GetComponent<ZNetView>();
                    // Ownership is requested through ZdoTake, then the ZDO's owner id and this
                    // peer's IsOwner are read back right away.
                    ZdoTake.ToServer(z.GetZDO());
                    result = new { owner = z.GetZDO().GetOwner(), mine = z.IsOwner() };
                    return true;
                }

                case "sail_upgrade":
                {
                    var ship = FindObject(args).GetComponent<Ship>() ?? throw new ArgumentException("not a ship");
                    // The upgrade and variant strings go through unchanged, and raw defaults to
                    // false. Gold after the call shows what was charged.
                    result = new { status = SailingClient.Upgrade(Me, ship, (string)args["upgrade"],
                        (string)args["variant"], (bool?)args["raw"] ?? false), gold = Currency.Gold.Get(Me) };
                    return true;
                }
                case "sail_upgrade_can":
                {
                    var ship = FindObject(args).GetComponent<Ship>() ?? throw new ArgumentException("not a ship");
                    // Only asks whether the upgrade would be allowed; the reply is CanUpgrade's
                    // refusal value.
                    result = new { refusal = SailingClient.CanUpgrade(Me, ship, (string)args["upgrade"], (string)args["variant"]) };
                    return true;
                }
                case "sail_upgrade_set":
                {
                    // Stamp the upgrade string without spending.
                    var z = FindObject(args).GetComponent<ZNetView>();
                    // A missing csv stamps an empty string, and the stored value is then read back
                    // under UpgKey exactly as the ZDO holds it.
                    ShipUpgrades.AdminSet(z.GetZDO(), (string)args["csv"] ?? "");
                    result = new { upgrades = z.GetZDO().GetString(ShipUpgrades.UpgKey, "") };
                    return true;
                }
                case "sail_hud":
                {
                    // The skipper's own boat, refreshed and read back as data.
                    var ship = Ship.GetLocalShip();
                    // With no ship, Fill is skipped, name is null, and shown and lines are
                    // whatever the HUD already held.
                    if (ship != null) ShipHud.Fill(ship);
                    result = new { name = ship != null ? SailingCatalog.ShipName(ship) : null,
                        shown = ShipHud.Shown, lines = ShipHud.Lines.ToArray() };
                    return true;
                }

                case "sail_dialog":
                {
                    // close shuts the dialog and returns at once, without searching for any NPC.
                    if ((bool?)args["close"] ?? false) { HarbourMasterDialog.Close(); result = new { open = false }; return true; }
                    // Nearest standing harbour master around the local player.
                    var near = UnityEngine.Object.FindObjectsOfType<QuestNpc>()
                        .Where(n => n.Def != null && n.Def.role == "harbour")
                        .OrderBy(n => Vector3.Distance(n.transform.position, Me.transform.position)).FirstOrDefault();
                    // No harbour master among the loaded QuestNpcs gives near false and open
                    // false.
                    if (near == null) { result = new { near = false, open = false }; return true; }
                    // Only opened inside talk range.
                    if (Vector3.Distance(near.transform.position, Me.transform.position) <= 5f)
                        HarbourMasterDialog.Open(near);
                    // open reflects the dialog's state after this call, which can also be true
                    // from an earlier open.
                    result = new { open = HarbourMasterDialog.IsOpen, near = true,
                        npc = near.Def.id,
                        x = near.transform.position.x, z = near.transform.position.z };
                    return true;
                }
                case "sail_trainers":
                    // The harbour masters in the loaded data, and the hint for the local player.
                    result = new {
                        masters = QuestManager.Db.npcs.Where(n => n.role == "harbour")
                            .Select(n => new { id = n.id, name = n.name, camp = n.camp ?? "starter" }).ToArray(),
                        hint = SailingCatalog.HarbourMasterHint(),
                    };
                    return true;
                case "sail_guide":
                {
                    // The guide's zones with their "By sea" fact, and its camps with their harbour master.
                    var b = AdventureGuide.Build(Me);
                    result = new {
                        zones        = b.Where(e => e.Kind == AdventureGuide.Kind.Zone)
                            .Select(e => new { id = e.Zone, bySea = e.Facts.FirstOrDefault(f => f.Label == "By sea")?.Value }).ToArray(),
                        camps        = b.Where(e => e.Kind == AdventureGuide.Kind.Camp)
                            .Select(e => new { id = e.Id, label = e.Name, hidden = e.Hidden,
                                master = e.Facts.FirstOrDefault(f => f.Label == "Harbour Master")?.Value }).ToArray(),
                    };
                    return true;
                }
                case "sail_movement_flags":
                {
                    // The anti-cheat's speed flags written at/after `since`, plus the limit they were held against.
                    var path = System.IO.Path.Combine(System.IO.Path.Combine(Paths.ConfigPath, "ValheimMMO"), "anticheat.log");
                    var name = (string)args["name"] ?? "";
                    // Anti-cheat line times are UTC.
                    var since = (string)args["since"] ?? "";
                    // A line counts only when it holds both "SAIL_MOVE" and "client at cap", plus
                    // the name when one is given.
                    var flags = (System.IO.File.Exists(path) ? System.IO.File.ReadAllLines(path) : Array.Empty<string>())
                        .Where(l => l.Contains("SAIL_MOVE") && l.Contains("client at cap")
                                && (string.IsNullOrEmpty(name) || l.Contains(name))
                                && (string.IsNullOrEmpty(since) || string.CompareOrdinal(l, 0, since, 0, 19) >= 0)).ToArray();
                    result = new {
                        now   = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                        count = flags.Length,
                        // The newest first: the harness asserts on the tail.
                        lines = flags.Reverse().Take(10).ToArray(),
                        limit = AntiCheat.MoveLimit,
                    };
                    return true;
                }

                default:
                    // Every name not matched above goes to the race handler, which decides the
                    // return value.
                    return TryHandleSailRace(cmd, args, out result);
            }
        }

        /// <summary>Find one live Ship by its ZDO id, or null when it is gone.</summary>
        private static GameObject FindShip(JObject args)
        {
            // The id must be "a:b". A missing zdo throws "zdo required", and a malformed one
            // throws from Split indexing or the number parsing.
            var parts = ((string)args["zdo"] ?? throw new ArgumentException("zdo required")).Split(':');
            var go = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
            // Only an instantiated object that carries a Ship counts; anything else returns null,
            // and callers treat that as gone.
            return go != null && go.GetComponent<Ship>() != null ? go : null;
        }

        /// <summary>
        /// Gathers one ship's state for sail_ship: identity and ownership from the catalog and ZDO,
        /// motion from the patched body, and the skipper values from ShipPatches.StateOf.
        /// </summary>
        private static object ShipInfo(Ship ship)
        {
            var z = ship.GetComponent<ZNetView>();
            var boost = ShipPatches.StateOf(ship);
            var body = ShipPatches.Body(ship);
            // Without a body the velocity is taken as zero, so hSpeed reads 0.
            var vel = body != null ? body.linearVelocity : Vector3.zero;
            return new
            {
                prefab = SailingCatalog.PrefabOf(ship),
                name = SailingCatalog.ShipName(ship),
                tier = SailingCatalog.TierFor(ship),
                owner = z.IsOwner(),
                ownerId = z.GetZDO().GetOwner(),
                user = ship.m_shipControlls.GetUser(),
                setting = ship.GetSpeedSetting().ToString(),
                speed = Math.Round(ship.GetSpeed(), 2),
                hSpeed = Math.Round(new Vector3(vel.x, 0f, vel.z).magnitude, 2),
                position = new[] { ship.transform.position.x, ship.transform.position.y, ship.transform.position.z },
                aboard = ShipPatches.Aboard(ship).Select(p => p.GetPlayerName()).ToArray(),
                skipper = new
                {
                    captain = boost.Captain,
                    skill = Math.Round(boost.Skill, 2),
                    factor = Math.Round(boost.Factor, 4),
                    crew = Math.Round(boost.Crew, 4),
                    standing = boost.Standing,
                    seated = boost.Seated,
                    // Lifetime nudges and row bursts the server spent.
                    burst = boost.Burst,
                    nudges = boost.Nudges,
                    bursts = boost.Bursts,
                    windEase = Math.Round(boost.WindEase, 3),
                    wave = Math.Round(boost.Wave, 3),
                },
                sailForce = ship.m_sailForceFactor,
                backwardForce = ship.m_backwardForce,
                tierPersisted = z.GetZDO().GetFloat(ShipPatches.BuiltKey, 1f),
                health = ship.GetComponent<WearNTear>() != null
                    ? z.GetZDO().GetFloat(ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health) : 0f,
                upgrades = ShipUpgrades.AppliedState(ship),
            };
        }

        /// <summary>
        /// Handles the race commands. It returns false only when cmd matches none of them, and
        /// result is then null.
        /// </summary>
        private static bool TryHandleSailRace(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "race_courses":
                    // On the server the authored definitions; on a client the received list.
                    // The shape is the same either way.
                    result = SailRaceServer.Active
                        ? SailRaceServer.CoursesInfo()
                        : SailRaceClient.Courses.Select(c => (object)new
                          { id = c.Id, name = c.Name, zone = c.Zone, ready = c.Ready,
                            reason = c.Problem, buoys = c.Buoys, length = c.Length }).ToArray();
                    return true;

                case "race_state":
                    // Server-only rigs have no local player: they get the server's info alone.
                    result = Player.m_localPlayer != null || !TestBridge.IsServer
                        ? (object)new { client = SailRaceClient.State(),
                            gold = Player.m_localPlayer != null ? Currency.Gold.Get(Player.m_localPlayer) : 0L,
                            server = SailRaceServer.Active ? SailRaceServer.Info() : null }
                        : SailRaceServer.Info();
                    return true;

                case "race_refresh":
                    SailRaceClient.Refresh();
                    result = new { done = true };
                    return true;

                case "race_open":
                    // A missing stake is 0, and pay defaults to true. Gold is read after Open
                    // returns.
                    result = new { status = SailRaceClient.Open(Me, (string)args["course"],
                        (long?)args["stake"] ?? 0L, (bool?)args["pay"] ?? true), gold = Currency.Gold.Get(Me) };
                    return true;

                case "race_join":
                    // The race id is required, because the non-nullable int cast throws when it is
                    // missing.
                    result = new { status = SailRaceClient.Join(Me, (int)args["race"],
                        (long?)args["stake"] ?? 0L, (bool?)args["pay"] ?? true), gold = Currency.Gold.Get(Me) };
                    return true;

                case "race_boat_collide":
                {
                    // Every pair of race boats, with the pass-through verdict for each.
                    var boosts = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)
                        .Where(s => SailingCatalog.IsRaceBoat(s)).ToList();
                    var pairs = new List<object>();
                    // Each unordered pair appears once, with j after i, so n boats give n(n-1)/2
                    // pairs; for example 3 boats give (0,1), (0,2) and (1,2). The indices follow
                    // an unsorted find, so they can refer to different boats on a later call.
                    for (int i = 0; i < boosts.Count; i++)
                        for (int j = i + 1; j < boosts.Count; j++)
                            pairs.Add(new { a = i, b = j,
                                through = SailRaceBoats.PassThrough(boosts[i], boosts[j]),
                                verdict = SailRaceBoats.Describe(boosts[i], boosts[j]) });
                    result = new { boosts = boosts.Count, pairs };
                    return true;
                }

                case "race_travel":
                {
                    // Without a helm, boat is null and onRaceBoat is false.
                    var helm = SailingClient.Helm(Me);
                    // reason holds SailRaceClient.LastTrip beside the freshly computed
                    // TravelProblem, and carryable holds the inventory's IsTeleportable(false)
                    // answer.
                    result = new { problem = SailRaceClient.TravelProblem(Me), reason = SailRaceClient.LastTrip,
                        position = new[] { Me.transform.position.x, Me.transform.position.y, Me.transform.position.z },
                        boat = helm != null ? helm.GetComponent<ZNetView>().GetZDO().m_uid.ToString() : null,
                        onRaceBoat = helm != null && SailingCatalog.IsRaceBoat(helm),
                        carryable = Me.GetInventory().IsTeleportable(false) };
                    return true;
                }

                case "race_call":
                    SailRaceClient.Call();
                    result = new { done = true };
                    return true;

                case "race_leave":
                    SailRaceClient.Leave();
                    result = new { done = true };
                    return true;

                case "race_hud":
                {
                    // The nameplate, filled from the current race and read back.
                    var race = SailRaceClient.Race;
                    // With no current race the HUD is not refilled, so the reply shows its earlier
                    // lines.
                    if (race != null) SailRaceHud.Fill(Me, race);
                    result = new { shown = SailRaceHud.Shown, lines = SailRaceHud.Lines.ToArray(),
                        markers = SailRaceMarkers.Count };
                    return true;
                }

                case "race_hop":
                {
                    // The server works on the ZDO itself, so it can move a ship even when no
                    // instance is loaded on this peer.
                    if (TestBridge.IsServer)
                    {
                        // The server takes ownership of the ZDO and moves it directly.
                        var parts = ((string)args["zdo"] ?? throw new ArgumentException("zdo required")).Split(':');
                        var zdo = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])));
                        if (zdo == null) { result = new { gone = true }; return true; }
                        // Ownership is taken first, when not already held, so this peer's position
                        // write stands for the ZDO.
                        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                        var from = zdo.GetPosition();
                        // Only x and z change, and y stays at the ZDO's current height. Both
                        // coordinates are required casts.
                        var to = new Vector3((float)args["x"], from.y, (float)args["z"]);
                        var go = ZNetScene.instance.FindInstance(zdo.m_uid);
                        if (go != null)
                        {
                            // Move the body too, with its velocity zeroed.
                            var srb = go.GetComponent<Rigidbody>();
                            if (srb != null)
                            {
                                srb.position = to;
                                if (!srb.isKinematic) srb.linearVelocity = Vector3.zero;
                                srb.angularVelocity = Vector3.zero;
                            }
                            go.transform.position = to;
                        }
                        // The ZDO position is written whether or not an instance exists, so an
                        // unloaded ship also lands at the new point.
                        zdo.SetPosition(to);
                        result = new { gone = false, owner = true, position = new[] { to.x, to.y, to.z } };
                        return true;
                    }
                    var go2 = FindShip(args);
                    if (go2 == null) { result = new { gone = true }; return true; }
                    var owner = go2.GetComponent<ZNetView>().IsOwner();
                    // A client moves the ship only when it owns it. Otherwise nothing changes, and
                    // the reply gives owner false with the current position.
                    if (owner)
                    {
                        var b = go2.GetComponent<Rigidbody>();
                        var to = new Vector3((float)args["x"], go2.transform.position.y, (float)args["z"]);
                        if (b != null)
                        {
                            b.position = to;
                            if (!b.isKinematic) b.linearVelocity = Vector3.zero;
                            b.angularVelocity = Vector3.zero;
                        }
                        go2.transform.position = to;
                    }
                    result = new { gone = false, owner, position = new[] { go2.transform.position.x,
                        go2.transform.position.y, go2.transform.position.z } };
                    return true;
                }

                case "race_test":
                    if (!SailRaceServer.Active) throw new InvalidOperationException("races: run this on the server (or the host)");
                    // Each setting changes only when its key is present. speedcheck is inverted,
                    // so passing false sets TestNoSpeedCheck to true.
                    if (args["speedcheck"] != null) SailRaceServer.TestNoSpeedCheck = !(bool)args["speedcheck"];
                    if (args["countdown"] != null) SailRaceServer.TestCountdown = (float)args["countdown"];
                    if (args["gather"] != null)    SailRaceServer.TestGather = (float)args["gather"];
                    // The reply shows all three values as they stand, including ones this call
                    // left alone.
                    result = new { noSpeedCheck = SailRaceServer.TestNoSpeedCheck,
                        countdown = SailRaceServer.TestCountdown, gather = SailRaceServer.TestGather };
                    return true;

                case "race_end":
                    if (!SailRaceServer.Active) throw new InvalidOperationException("races: run this on the server (or the host)");
                    // ended carries whatever TestEndAll returns.
                    result = new { ended = SailRaceServer.TestEndAll() };
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the item's test id from its custom data when it has one, otherwise its grid
        /// position as "x,y"; for example, an item at column 3, row 1 with no id gives "3,1".
        /// </summary>
        private static string Pos(ItemDrop.ItemData i) =>
            i.m_customData.TryGetValue(KeyTestId, out var id) ? id : $"{i.m_gridPos.x},{i.m_gridPos.y}";
    }
}
