/*
 * Routes the verification harness's ferry and Finder console commands to the game modules. Each
 * TryHandle method takes a command name and its JSON arguments. If it knows the command, it fills
 * an anonymous result object and returns true. Ferry commands toggle and retune the live config,
 * read client or server state, run a boat booking, send raw request frames, and ask the server's
 * boarding gate directly. Finder commands pass queue actions to the client, open and close the
 * panel, and build one large state snapshot. Fm and Fe build queue members and entries for tests.
 */
using BepInEx .Bootstrap ;
using HarmonyLib ;
using Jotunn .Managers ;
using Newtonsoft .Json .Linq ;
using System ;
using System .Linq ;
using UnityEngine ;

namespace ValheimMMO .Automation ;

/// <summary>
/// Console front for the verification harness: each command is one scripted
/// player action.
/// </summary>
public static partial class TestCommands
{
    /// <summary>
    /// For any name not in the switch it returns false with result left null and no module touched.
    /// Most missing arguments fall back to defaults through nullable casts, such as end 0, riders 1
    /// and group false.
    /// </summary>
    static bool TryHandleFerry (string cmd, JObject args, out object result )
    {
        result = null;
        switch (cmd)
        {
            case "ferry_switch":
                // The object cast makes this a plain reference test for a missing key. Only keys
                // that are present change a setting, so "on" and "roads" can be sent separately.
                if ((object)args[ "on"] != null ) World .Ferries .Enabled .Value = (bool)args[ "on"];
                if ((object )args [ "roads"] != null ) World .Roads .RoadNet .SetFerries ((bool )args [ "roads"]);
                // The reply reads the module's On and RoadsOn back rather than echoing the
                // arguments, so it shows the state after the change.
                result = new { on = World .Ferries .On , roads = World .Ferries .RoadsOn };
                return true;
            case "ferry_state":
                // A process with a local player that isn't the server answers from the client's
                // view. Otherwise the answer comes from the server's view, which covers both a
                // host and a dedicated server.
                result = Player .m_localPlayer != null && !TestBridge .IsServer
                    ? World .FerryClient .State ()
                    : World .FerryServer .State ();
                return true;
            case "ferry_set":
                // Retune fields of the live config without a restart.
                if ((object)args[ "speed"] != null ) World .Ferries .Speed .Value = (float)args [ "speed"];
                // Each key is optional and an absent one leaves its setting as it was. The reply
                // always echoes all three current values.
                if ((object)args[ "cooldown"] != null ) World .Ferries .CooldownSeconds .Value = (float)args [ "cooldown"];
                if ((object)args[ "radius"] != null ) World .Ferries .LandingRadius .Value = (float)args [ "radius"];
                result = new { speed = World .Ferries .Speed .Value , cooldown = World .Ferries .CooldownSeconds .Value , radius = World .Ferries .LandingRadius .Value };
                return true;
            case "ferry_boat_dump":
                // Run the routine that puts this player off the boat;
                // `lift` sets the seat lift first.
                if ((object)args[ "lift"] != null ) World .FerryRide .SeatLift = (float)args [ "lift"];
                // The lift is set before the call, so a single command both tunes the seat and
                // runs the dump with that value.
                result = World .FerryRide .BoatDumpNow (Player .m_localPlayer );
                return true;
            case "ferry_end":
                // Step this player off the boat.
                result = World .FerryRide .EndNow (Player .m_localPlayer );
                return true;
            case "ferry_rest_clear":
                World .FerryServer .TestClearRest ();
                result = new { ok = true };
                return true;
            case "ferry_decide":
                {
                    // The server's gate asked directly, for a named player who
                    // must be online; the leader is resolved to their live Peer.
                    string name = (string )args [ "name"] ?? throw new ArgumentException ( "name");
                    var who = Dungeons .DungeonServer .OnlinePlayers ().FirstOrDefault (p => p .Name == name )
                        ?? throw new ArgumentException ( "not online: " + name);
                    // The defaults here are end 0, one rider and no group. The reply lists the
                    // rider names that Decide hands back, and its id is null when no crossing
                    // comes back.
                    string refusal = World .FerryServer .Decide (who .Peer , who .Name ,
                        (string )args [ "id"], (int?)args [ "end"] ?? 0, (int?)args [ "riders"] ?? 1,
                        (bool?)args [ "group"] ?? false,
                        out var crossing , out var riders );
                    result = new { refusal , names = riders .Select (r => r .Name ).ToArray (), id = crossing ?. Def .id };
                    return true;
                }
            case "ferry_board":
                {
                    // One call drives the client's whole booking; `riders`
                    // defaults to 1, or with `group` to the client's own count.
                    var c = World .Ferries .Get ((string )args [ "id"]) ?? throw new ArgumentException ( "no such crossing");
                    int end = (int?)args [ "end"] ?? 0;
                    // The balance is read before anything else, so the reply can set coinsBefore
                    // beside coinsAfter and show any change the booking made.
                    long coinsBefore = Currency .Gold .Get (Me );
                    bool group = (bool?)args [ "group"] ?? false;
                    // An explicit riders value always wins. Without one, group asks the client for
                    // its count at the chosen shore, and otherwise the count is 1. For example, if
                    // group is true and Riders gives 3, n is 3 and the fare checked is Fare(c) *
                    // 3.
                    int n = (int?)args [ "riders"]
                        ?? ( group ? World .FerryClient .Riders (out _, c .Land (end )) : 1 );
                    string refusal = World .FerryClient .Refusal (Me , c , end ,
                        World .Ferries .Fare (c ) * n );
                    // Because of the short-circuit &&, Board runs only when Refusal returned null.
                    // A refused booking therefore reports ok false without trying to board.
                    bool ok = refusal == null && World .FerryClient .Board (Me , c , end , n , group );
                    result = new { refusal , ok , riders = n , cost = World .Ferries .Fare (c ) * n ,
                        coinsBefore , coinsAfter = Currency .Gold .Get (Me ) };
                    return true;
                }
            case "ferry_raw":
                {
                    // The request frame sent as is, its escrow chosen by the
                    // caller. An unknown id is sent as given (or "" when
                    // missing), so a bad id reaches the server.
                    var rc = World .Ferries .Get ((string )args [ "id"]);
                    // A known crossing goes out through SendRaw. Otherwise only the raw id string
                    // goes out, with escrow defaulting to 0 in both paths.
                    if (rc != null )
                        World .FerryClient .SendRaw (rc , (int?)args [ "end"] ?? 0 ,
                            (long?)args [ "escrow"] ?? 0 , (int?)args [ "riders"] ?? 1 ,
                            (bool?)args [ "group"] ?? false );
                    else
                        World .FerryClient .SendRawId ((string )args [ "id"] ?? "", (int?)args [ "end"] ?? 0 ,
                            (long?)args [ "escrow"] ?? 0 , (int?)args [ "riders"] ?? 1 ,
                            (bool?)args [ "group"] ?? false );
                    result = new { ok = true };
                    return true;
                }
            case "ferry_go":
                {
                    // The landing point of the named shore.
                    var c = World .Ferries .Get ((string )args [ "id"]) ?? throw new ArgumentException ( "no such crossing");
                    // The shore index defaults to 0. The point is returned as three separate
                    // numbers.
                    var land = c .Land ((int?)args [ "end"] ?? 0 );
                    result = new { x = land .x , y = land .y , z = land .z };
                    return true;
                }
        }
        return false;
    }

    /// <summary>
    /// Follows the same contract as TryHandleFerry and returns false for names it doesn't know.
    /// </summary>
    static bool TryHandleFinder (string cmd, JObject args, out object result )
    {
        result = null;
        switch (cmd)
        {
            case "finder_validate":
                result = FinderValidate ();
                return true;
            case "finder_board":
                result = Finder .FinderServer .Board ();
                return true;
            case "finder_state":
                result = FinderState ();
                return true;
            case "finder_info":
                // The reply doesn't wait for an answer. What arrives is read later from
                // FinderClient.Info through finder_state.
                Finder .FinderClient .AskInfo (true );
                result = new { ok = true };
                return true;
            case "finder_queue":
                // When "roles" is absent the mask is 4. The reply echoes the mask actually sent,
                // so role-name parsing can be checked.
                int roleMask = FinderRolesArg (args [ "roles"]);
                // A missing content becomes "", size and tier become 0, and party becomes false.
                Finder .FinderClient .Queue ((string )args [ "content"] ?? "",
                    (int?)args [ "size"] ?? 0, (int?)args [ "tier"] ?? 0, roleMask, (bool?)args [ "party"] ?? false );
                result = new { ok = true, roles = roleMask };
                return true;
            case "finder_leave":
                Finder .FinderClient .Leave ();
                result = new { ok = true };
                return true;
            case "finder_accept":
                Finder .FinderClient .Accept ();
                result = new { ok = true };
                return true;
            case "finder_decline":
                Finder .FinderClient .Decline ();
                result = new { ok = true };
                return true;
            case "finder_go":
                Finder .FinderClient .Summon ();
                result = new { ok = true };
                return true;
            case "finder_cancel":
                Finder .FinderClient .CancelCast ( "Summon cancelled.");
                result = new { ok = true };
                return true;
            case "finder_open":
                UI .FinderPanel .Open ((string )args [ "content"]);
                // The reply reads IsOpen after the call, so it shows whether the panel really
                // opened rather than that it was asked to.
                result = new { open = UI .FinderPanel .IsOpen };
                return true;
            case "finder_close":
                UI .FinderPanel .Close ();
                result = new { open = UI .FinderPanel .IsOpen };
                return true;
            case "finder_server":
                result = Finder .FinderServer .Describe ();
                return true;
            case "finder_admin":
                result = FinderAdmin (args );
                return true;
        }
        return false;
    }

    // the client's role request: a role-name list or a bitmask
    static int FinderRolesArg (JToken t )
    {
        // A missing token gives 4, the same bit that "dps" sets, and an integer is used as the
        // mask unchanged.
        if ((object)t == null ) return 4;
        if (t .Type == JTokenType .Integer ) return (int)t;
        int r = 0;
        // A single value is wrapped in a one-item array, so "tank" and ["tank"] give the same
        // result.
        foreach (JToken x in t as JArray ?? new JArray { t })
        {
            string n = ((string)x ?? "").ToLowerInvariant ();
            // Names are compared in lower case: tank gives 1, healer or heal gives 2, and dps or
            // damage gives 4. Unknown or null names add 0. For example, ["Tank","heal"] gives 1|2
            // = 3, and ["mage"] gives 0.
            r |= n == "tank" ? 1 : n == "healer" || n == "heal" ? 2 : n == "dps" || n == "damage" ? 4 : 0;
        }
        return r;
    }

    // the whole Finder prospect: state, conditions, the index, both dialogs
    static object FinderState ()
    {
        // A null ClassId becomes "", which is then passed to FinderRoles.OfClass.
        var me = Me; var st = Finder .FinderClient .Status; string cls = Core .ProgressionData .Get (me ) .ClassId ?? "";
        Vector3 p = me .transform .position;
        // distance-to-entrance table from where the player stands
        var near = new System.Collections .Generic .List <object >();
        // Each entry's id is prefixed "d:" for dungeons or "r:" for raids. Each distance is
        // horizontal only (XZ) and rounded to one decimal place, measured from the player's
        // current position.
        foreach (var d in Dungeons .DungeonBuilt .All )
            near .Add (new { id = "d:" + d .id, d = System .Math .Round (Utils .DistanceXZ (p , Raids .RaidDefs .Entrance (d .layout )), 1) });
        foreach (var r in Raids .RaidDefs .All )
            near .Add (new { id = "r:" + r .id, d = System .Math .Round (Utils .DistanceXZ (p , Raids .RaidDefs .Entrance (r )), 1) });

        // The underground flag is just a height test, true when y is above 1000. Notices are cut
        // to the last 12, and Math.Max keeps the skip count from going negative: 20 notices skip 8
        // and keep 12, while 5 notices skip 0 and keep all 5. Each nested group is null when its
        // source (ready, summon, LastForm, Info) is null.
        return new
        {
            // the player
            cls, mask = Finder .FinderRoles .OfClass (cls ),
            pos = new [] { p .x, p .y, p .z }, underground = p .y > 1000f,

            // the queues on the server's board right now
            queued = Finder .FinderClient .Queued,
            queues = st .queues .Select (q => new { q .id, q .content, q .name, q .size, q .tier,
                q .roles, q .waiting, q .waitingTank, q .waitingHealer, q .waitingDps, q .since,
                q .estimate, members = q .members }).ToArray (),
            // the ready check's terms and the time left to answer
            ready = st .ready == null ? null
                : new { st .ready .id, st .ready .content, st .ready .name, st .ready .role,
                        st .ready .size, st .ready .accepted, st .ready .total, st .ready .answered,
                        left = Finder .FinderClient .ReadyLeft },
            // the summon notice: whether the player is near, the cast length
            // and the time left
            summon = st .summon == null ? null
                : new { st .summon .id, st .summon .content, st .summon .name, st .summon .near,
                        st .summon .cast, st .summon .left },
            casting = Finder .FinderClient .Casting, castLeft = Finder .FinderClient .CastLeft,
            summoned = Finder .FinderClient .Summoned,
            lastSummon = Finder .FinderClient .LastSummon,

            penaltyLeft = Finder .FinderClient .PenaltyLeft,
            lastNotice = Finder .FinderClient .LastNotice,
            notices = Finder .FinderClient .Notices .Skip (
                System .Math .Max (0, Finder .FinderClient .Notices .Count - 12)).ToArray (),
            // the last form handed to the client
            form = Finder .FinderClient .LastForm == null ? null
                : new { Finder .FinderClient .LastForm .id, Finder .FinderClient .LastForm .content,
                    Finder .FinderClient .LastForm .leader, Finder .FinderClient .LastForm .raid,
                    Finder .FinderClient .LastForm .tier, members = Finder .FinderClient .LastForm .members .Count },
            formsApplied = Finder .FinderClient .FormsApplied,

            // the party as the Party module sees it
            party = new { inParty = Party .PartyManager .InParty,
                leader = Party .PartyManager .IsLeader, raid = Party .PartyManager .IsRaid,
                mode = Party .PartyManager .Mode .ToString (), role = Party .PartyManager .MyRole .ToString (),
                pool = Party .PartyManager .Members .Select (m => new { m .Name, role = m .Role .ToString (), m .Group, m .Simulated, m .ClassId }).ToArray () },

            // the listings the server published for the player's level
            queueInfo = Finder .FinderClient .Info == null ? null
                : new { level = Finder .FinderClient .Info .level, roles = Finder .FinderClient .Info .classRoles,
                    penalty = Finder .FinderClient .Info .penalty,
                    listings = Finder .FinderClient .Info .listings .Select (l => new { l .id, l .name, l .kind,
                        l .minLevel, l .maxLevel, l .near, l .canQueue, l .why, l .sizes, l .setups,
                        l .maxTier, l .unlocked, l .queued, l .distance }).ToArray () },
            boardsNear = near,

            // the dialogs actually on screen
            dialogs = new
            {
                panelOpen = UI .FinderPanel .IsOpen,
                readyOpen = UI .FinderHud .ReadyOpen,
                questShown = UI .FinderHud .QueueShown,
                questLine = UI .FinderHud .QueueText,
            },
        };
    }

    // a queue member straight from a role mask; OfClass is the default
    static ValheimMMO .Finder .FinderMember Fm (string name, string cls, int level = 20, int roles = -1 )
        => new() { Name = name, ClassId = cls, Level = level, Roles = roles >= 0 ? roles : ValheimMMO .Finder .FinderRoles .OfClass (cls ) };
    /// <summary>
    /// The first member is the leader, so at least one member is required, and an empty list throws
    /// on members[0]. The Id is "t" plus that leader's name, and content and size are fixed at
    /// "d:test" and 5. Fm pairs with this, and its roles below 0 fall back to FinderRoles.OfClass.
    /// </summary>
    static ValheimMMO .Finder .FinderEntry Fe (double at, int tier, params ValheimMMO .Finder .FinderMember [] members )
    {
        var e = new ValheimMMO .Finder .FinderEntry { Id = "t" + members [ 0 ] .Name, Leader = members [ 0 ] .Name, ContentId = "d:test", Size = 5, Tier = tier, QueuedAt = at };
        // Members are appended in the order given, so the leader is also the first item in
        // Members.
        e .Members .AddRange (members );
        return e;
    }
}
