/*
 * Dispatches one test-runner verb to the map code. Each case reads optional keys from the JObject,
 * writes map preferences or drives minimap, pin, layout and dialog helpers, then stores an
 * anonymous object of read-back values in result and returns true. Most keys are applied only when
 * present, so calling a verb with no arguments just reports current state. Several verbs throw
 * InvalidOperationException when there is no minimap or no player in the world. Non-nullable casts
 * such as (float)args["x"] throw when a required key is missing or has the wrong type.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Professions;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    // =====================================================================
    // TestCommands - the test runner's handlers. The verb names are the
    // contract with the external runner; this part holds the map verbs.
    // =====================================================================
    public static partial class TestCommands
    {
        /// <summary>
        /// Map verbs - minimap state, pins, layout. Reads and writes;
        /// returns false when the verb isn't ours.
        /// </summary>
        static bool TryHandleMap(string cmd, JObject args, out object result)
        {
            // result starts as null, so an unmatched verb reaches the default branch with result
            // still null.
            result = null;
            switch (cmd)
            {
            case "minimap_state":
                // On a dedicated server there is no local player, but the server side
                // still knows every pin - report that, so a dedicated-server scenario
                // can assert the server pin store.
                if (Player.m_localPlayer == null && TestBridge.IsServer)
                {
                    // Gives the same two fields as map_server_state, so a dedicated-server
                    // scenario can use either verb.
                    result = new { ping = Map.MapPingServer.State(), overlay = Map.MapOverlayServer.State() };
                    return true;
                }
                // A client, or a host that has a local player, reports through MapStateInfo
                // instead of the server stores.
                result = MapStateInfo();
                return true;

            case "map_interior":
                // The force override is applied first, so the Render and State calls below already
                // see it.
                ForceArg(args, v => Map.InteriorMap.Force = v);
                if (args["on"] != null) Map.MapPrefs.Interior.Value = (bool)args["on"];
                if (args["flip"] != null) Map.InteriorMap.FlipRows = (bool)args["flip"];
                // Uses the Big buffer only when "big" is true. A missing key casts to null, and
                // null == true is false, so the Small buffer is used.
                var b = (bool?)args["big"] == true ? Map.InteriorMap.Big : Map.InteriorMap.Small;
                // Rendering needs all three: "render" is true, a local player exists and
                // InteriorMap.Inside is true. Otherwise the png branch encodes whatever b.Tex
                // already holds.
                if ((bool?)args["render"] == true && Player.m_localPlayer != null
                    && Map.InteriorMap.Inside)
                    Map.InteriorMap.Render(b, Player.m_localPlayer.transform.position);
                string png = null;
                if (args["png"] != null && b.Tex != null)
                {   // encode the drawn texture - proof the blit ran, with real pixels
                    png = (string)args["png"];
                    // The path from the runner is used as given, and WriteAllBytes replaces an
                    // existing file. When b.Tex is null nothing is written, and png stays null in
                    // the result even if a path was passed.
                    System.IO.File.WriteAllBytes(png, b.Tex.EncodeToPNG());
                }
                // png echoes the path that was written, or null.
                result = new { inside = Map.InteriorMap.State(), world = Map.RoundMinimap.State(), png };
                return true;

            case "map_pvp_nomap":                         // NoMap debuff
                ForceArg(args, v => Map.PvpNoMap.Force = v);
                // "open" switches to the Large map mode; with no minimap the step is skipped
                // without error.
                if ((bool?)args["open"] == true && Minimap.instance != null)
                    Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                result = PvpNoMapInfo();
                return true;

            case "map_server_state":                      // dedicated-server stores
                // Reports the server-side stores whether or not a local player exists.
                result = new { ping = Map.MapPingServer.State(), overlay = Map.MapOverlayServer.State() };
                return true;

            case "map_round":
                if (args["on"] != null) Map.MapPrefs.Round.Value = (bool)args["on"];
                // Reads back MapPrefs.RoundOn rather than the Round entry that was just written.
                result = new { roundOn = Map.MapPrefs.RoundOn };
                return true;

            case "map_zoom":
            {                                    // set/factor/click drive it
                // A missing minimap throws here instead of producing a result.
                var me = Minimap.instance ?? throw new InvalidOperationException("no minimap");
                // The zoom is captured before any change, so before and zoom show the effect of
                // this call. The steps run set, then factor, then click, each acting on the zoom
                // the previous step left.
                var beforeZoom = me.SmallZoom;
                if (args["set"] != null) me.SmallZoom = (float)args["set"];
                if (args["factor"] != null) Map.RoundMinimap.ZoomBy((float)args["factor"]);
                if (args["click"] != null) Map.RoundMinimap.Click((string)args["click"]);
                // "flush" copies the zoom reached after set, factor and click into the Zoom
                // preference. It is skipped when that preference entry is null.
                if ((bool?)args["flush"] == true && Map.MapPrefs.Zoom != null) Map.MapPrefs.Zoom.Value = me.SmallZoom;
                if (args["campSet"] != null && Map.MapPrefs.CampZoom != null) Map.MapPrefs.CampZoom.Value = (float)args["campSet"];
                // defaultZoom and campZoom report -1 when their preference entry is null.
                result = new { before = beforeZoom, zoom = me.SmallZoom, min = me.m_minZoom,
                    vanillaMin = Map.RoundMinimap.VanillaMinZoom, fitFloor = Map.RoundMinimap.TownZoomFloor,
                    max = me.m_maxZoom, defaultZoom = Map.MapPrefs.Zoom != null ? Map.MapPrefs.Zoom.Value : -1f,
                    inCamp = Map.RoundMinimap.InCamp, campId = Map.RoundMinimap.ZoomCampId,
                    campZoom = Map.MapPrefs.CampZoom != null ? Map.MapPrefs.CampZoom.Value : -1f };
                return true;
            }

            case "map_compass":                           // HUD compass strip
                if (args["on"] != null) Map.MapPrefs.CompassOn.Value = (bool)args["on"];
                if (args["pins"] != null) Map.MapPrefs.CompassPins.Value = (bool)args["pins"];
                if (args["party"] != null) Map.MapPrefs.CompassParty.Value = (bool)args["party"];
                if (args["quests"] != null) Map.MapPrefs.CompassQuests.Value = (bool)args["quests"];
                if (args["camps"] != null) Map.MapPrefs.CompassCamps.Value = (bool)args["camps"];
                if (args["opacity"] != null) Map.MapPrefs.CompassOpacity.Value = (float)args["opacity"];
                // Refreshes after all the preference writes, so State in the same call reflects
                // them.
                Map.Compass.RefreshNow();
                result = Map.Compass.State();
                return true;

            case "map_icons":                             // sprite sheet probe
                // Read-only; no arguments are used.
                result = Map.MapIconTable.Dump();
                return true;

            case "map_camps":                             // camp-tint observability
            {
                var me = Player.m_localPlayer;
                // For each camp this lists its id, name, x and z, the ward radius and the camp
                // radius. zoom is -1 when there is no minimap.
                result = new
                {
                    incamp = Map.RoundMinimap.InCamp, campid = Map.RoundMinimap.ZoomCampId,
                    zoom = Minimap.instance != null ? Minimap.instance.SmallZoom : -1f,
                    all = ValheimMMO.World.Camps.All.Select(c => new { id = c.Id, name = c.Name,
                        x = c.Position.x, z = c.Position.z, size = ValheimMMO.World.Camps.WardRadiusOf(c), campRadius = ValheimMMO.World.ResourceRefresh.CampRadius(c) }).ToList()
                };
                return true;
            }

            // ============================================================
            // The minimap click contract: acts on a control by name,
            // through the same entry point a real input uses.
            // ============================================================
            case "map_click":
                // The control name goes in as a string; a missing "which" passes null.
                Map.RoundMinimap.Click((string)args["which"]);
                // The reply has the same shape as minimap_state on a client.
                result = MapStateInfo();
                return true;
            case "map_coords":
                if (args["on"] != null) Map.MapPrefs.Coords.Value = (bool)args["on"];
                // Like map_round, this reads the CoordsOn property back rather than the entry it
                // wrote.
                result = new { coords = Map.MapPrefs.CoordsOn };
                return true;

            case "map_rotate":
                if (args["on"] != null) Map.MapPrefs.Rotate.Value = (bool)args["on"];
                // Unlike map_round and map_coords, this reads the Rotate entry itself.
                result = new { rotate = Map.MapPrefs.Rotate.Value };
                return true;

            case "map_death_pins":                        // death pin observability
                // The count is taken before any clear, so deaths is the number before clearing.
                // cleared is Clear's return value, or 0 when no clear was asked.
                var deaths = Map.DeathPins.Count();
                var cleared = (bool?)args["clear"] == true ? Map.DeathPins.Clear() : 0;
                result = new { deaths, cleared };
                return true;

            case "map_filter":                            // hide / show markers
                // "all" wins: when it is present, "category" and "on" are ignored. A category
                // given without "on" defaults to shown.
                if (args["all"] != null)
                    foreach (var c in Map.MapPrefs.Filterable) Map.MapPrefs.SetShown(c, (bool)args["all"]);
                else if (args["category"] != null)
                    Map.MapPrefs.SetShown(CatOf((string)args["category"]), (bool?)args["on"] ?? true);
                // shown maps each filterable category's name to its Shown value; hidden is
                // reported alongside as MapFilter.Hidden.
                result = new
                {
                    shown = Map.MapPrefs.Filterable.ToDictionary(c => c.ToString(), Map.MapPrefs.Shown),
                    hidden = Map.MapFilter.Hidden
                };
                return true;

            case "map_open":                              // view mode
            {
                // The panel, list and layout preferences are written before the mode change.
                var mp = Minimap.instance ?? throw new InvalidOperationException("no minimap");
                if (args["panel"] != null) Map.MapPrefs.PanelOpen.Value = (bool)args["panel"];
                if (args["list"] != null) Map.MapPrefs.PinList.Value = (bool)args["list"];
                if (args["layout"] != null) Map.MapPrefs.Layout.Value = (bool)args["layout"];
                // Only an explicit open=false selects Small; a missing key or true selects Large.
                mp.SetMapMode((bool?)args["open"] == false ? Minimap.MapMode.Small : Minimap.MapMode.Large);
                result = new { mode = mp.m_mode.ToString() };
                return true;
            }

            case "map_track":                             // gather tracking
                // "cycle" takes precedence over "value".
                if ((bool?)args["cycle"] == true) Map.MapGather.Cycle();
                else if (args["value"] != null) Map.MapPrefs.Track.Value = (string)args["value"];
                result = new { value = Map.MapPrefs.Track.Value, target = Map.MapGather.Label(Map.MapGather.Current), canTrack = Map.MapGather.CanTrack };
                return true;

            case "map_learn":
            {
                // Grant a gather profession on this client (per-character custom data).
                var me = Me;
                // Parsing ignores case. An unknown name throws, and a missing profession key
                // throws as well.
                var g = (GatherProfession)Enum.Parse(typeof(GatherProfession), (string)args["profession"], true);
                // Only a profession not already known is appended, so the stored list gets no
                // duplicates.
                if (!Gathering.Knows(me, g))
                {
                    var list = Gathering.Learned(me);
                    list.Add(g);
                    // Stored as comma-joined enum names under the "ValheimMMO.Gather" custom-data
                    // key. The skill defaults to 1 when none is given.
                    me.m_customData["ValheimMMO.Gather"] = string.Join(",", list.Select(x => x.ToString()).ToArray());
                    Gathering.SetSkill(me, g, (float?)args["skill"] ?? 1f);
                }
                else if (args["skill"] != null)
                    Gathering.SetSkill(me, g, (float)args["skill"]);
                // searchRadius is the fixed 60 written here; it is not read from the gathering
                // code.
                result = new { learned = Gathering.Learned(me).Select(x => x.ToString()).ToArray(),
                               skill = Gathering.Skill(me, g), range = Map.MapGather.RangeFor(me, g),
                               searchRadius = 60f };
                return true;
            }

            case "map_waypoint":                          // waypoint pin
            {
                var me = Me;
                // "clear", "toggle" and "x" are exclusive and are checked in that order.
                if ((bool?)args["clear"] == true) Map.MapWaypoint.Clear();
                else if (args["toggle"] != null)
                {   // map-click path: near a live marker = clear, else set
                    // "toggle" is an object with x, z and an optional "near", which defaults to
                    // 30. The height is fixed at 0.
                    var t = (JObject)args["toggle"];
                    result = new { toggled = Map.MapWaypoint.Toggle(
                        new Vector3((float)t["x"], 0f, (float)t["z"]), (float?)t["near"] ?? 30f),
                        has = Map.MapWaypoint.Point.HasValue };
                    // The toggle path returns early, with a reply shaped differently from the one
                    // below.
                    return true;
                }
                else if (args["x"] != null) Map.MapWaypoint.Set(new Vector3((float)args["x"], 0f, (float)args["z"]));
                // distance uses Math.Round, which rounds halves to even, so 12.5 becomes 12. text
                // is built from the unrounded distance.
                result = new
                {
                    has = Map.MapWaypoint.Point.HasValue,
                    distance = Math.Round(Map.MapWaypoint.DistanceFrom(me.transform.position)),
                    text = Map.MapWaypoint.DistanceText(Map.MapWaypoint.DistanceFrom(me.transform.position))
                };
                return true;
            }

            case "map_ping":                              // flare (world-space form)
                // The flare goes to (x, 0, z) with false as its second argument; sent is the
                // call's return value.
                result = new { sent = Map.MapWaypoint.SendPing(
                    new Vector3((float)args["x"], 0f, (float)args["z"]), false) };
                return true;

            case "map_layout":                            // fit solver, no GUI
            {
                // The screen size defaults to 1920x1080 when sw or sh is absent.
                var sw = (float)(args["sw"] ?? 1920);
                var sh = (float)(args["sh"] ?? 1080);
                // kk = min(sw/1920, sh/1080) * guiScale * 0.82 * scale. At 3440x1440 the ratios
                // are 1.79 and 1.33, so height binds: 1.33 * 0.82 ≈ 1.09.
                float kk = Mathf.Min(sw / 1920f, sh / 1080f)
                    * (float)(args["guiScale"] ?? 1f) * 0.82f
                    * (float)(args["scale"] ?? 1f);
                // The pin list defaults off; filters and coords default on unless explicitly
                // false.
                var lay = new Map.MapLayout { K = kk,
                    List = (bool?)args["list"] == true,
                    Filters = (bool?)args["filters"] ?? true,
                    Coords = (bool?)args["coords"] ?? true };
                // Default chips are set before the boxes and Compute. With no "map" array, the map
                // box is inset 3% and 4%: at 1920x1080 that is x 57.6 to 1862.4 and y 43.2 to
                // 1036.8.
                lay.DefaultChips();
                // hud boxes: 'map' and 'obstacles' arrive as [x0,y0,x1,y1]
                if (args["map"] is JArray m)
                    lay.Map = new UiFit.Box { X0 = (float)m[0], Y0 = (float)m[1], X1 = (float)m[2], Y1 = (float)m[3] };
                else
                    lay.Map = new UiFit.Box { X0 = sw * 0.03f, Y0 = sh * 0.04f, X1 = sw * 0.97f, Y1 = sh * 0.96f };
                // Each obstacle is [x0,y0,x1,y1]; an entry with fewer than four numbers throws.
                if (args["obstacles"] is JArray ob)
                    foreach (var o in ob) lay.Obstacles.Add(new UiFit.Box
                        { X0 = (float)o[0], Y0 = (float)o[1], X1 = (float)o[2], Y1 = (float)o[3] });
                // With "liveHud", the live big map's obstacles are appended after any explicit
                // ones.
                if ((bool?)args["liveHud"] == true)
                    lay.Obstacles.AddRange(Map.MapBig.Layout.Obstacles);
                if (args["hintsW"] != null) lay.HintsW = (float)args["hintsW"];
                if (args["hintsH"] != null) lay.HintsHt = (float)args["hintsH"];
                // Compute must run after every input is set; Check then reports on the computed
                // layout.
                lay.Compute();
                result = lay.Check();
                return true;
            }

            case "map_layout_live":                        // what the player is actually looking at
                // Checks the live layout as it stands, without recomputing it.
                result = Map.MapBig.Layout.Check();
                return true;

            case "map_metrics":                           // round-map rest geometry
            {
                // Side in, numbers out.
                var s = (float)(args["side"] ?? 300);
                // The side defaults to 300. Metrics supplies the toggle offset, compass radius and
                // button size used below.
                Map.RoundMinimap.Metrics(s, out float togC, out float compR, out float btn);
                // Six rim angles, counterclockwise from +x. 0 and 180 are not among them. y is
                // subtracted, so 90 lands above the centre.
                var sectors = new[] { 315f, 270f, 225f, 45f, 90f, 135f }.Select(deg =>
                {   // one button centre on the round map's rim, in map-local space
                    double a = deg * Math.PI / 180.0;
                    // The centre sits half a button in from the rim. For s=300 and btn=40, r=130,
                    // so 90 degrees gives (150, 20).
                    double r = s / 2.0 - btn / 2.0;
                    return new {
                        deg,
                        x = s / 2.0 + Math.Cos(a) * r,
                        y = s / 2.0 - Math.Sin(a) * r };
                }).ToArray();
                // Each centre lies at distance |r| from the middle, so with r ≥ 0 the check is r +
                // btn/2 ≤ s/2 + 1. That holds exactly apart from float error, which the 1-unit
                // slack absorbs.
                var roundOk = sectors.All(p =>
                    Math.Sqrt((p.x - s / 2) * (p.x - s / 2) + (p.y - s / 2) * (p.y - s / 2))
                             + btn / 2.0 <= s / 2.0 + 1.0);
                // room is the radius left outside the compass; fits compares the toggle offset
                // against it. off repeats togC.
                result = new { side = s, togC, compR, btn, off = togC,
                    room = s / 2f - compR,
                    roundOk, fits = togC <= s / 2f - compR, sectors };
                return true;
            }

            case "map_zone":                             // the title-band zone line (unit-testable)
                // Requires both a local player and ZNet.instance; the main menu or a loading
                // screen throws.
                if (Player.m_localPlayer == null
                    || ZNet.instance == null)
                    throw new InvalidOperationException("not in the world (main menu or still loading)");
                {
                    // Only x and z are used; the height is fixed at 0.
                    var p = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    result = new { text = Map.MapBig.ZoneText(p),
                                   full = Map.MapBig.DescribeAt(p) };
                }
                return true;

            // ============================================================
            // Zone click-through (the dev-flag toggle). 'on' sets the flag
            // first; 'action' is click, back or world.
            // ============================================================
            case "zone_nav":
            {
                // The flag is set before the action runs, so the action sees the new value.
                if (args["on"] != null && Map.MapPrefs.ZoneNav != null)
                    Map.MapPrefs.ZoneNav.Value = (bool)args["on"];
                // The action defaults to "state" and is lowercased. Any action other than click,
                // back or world only reports.
                var zAction = ((string)args["action"] ?? "state").ToLowerInvariant();
                // granted stays true for world and state; only Click or Back can make it false.
                var granted = true;
                // Without an "x", Click gets a null position and works from the zone name alone.
                if (zAction == "click")
                    granted = Map.MapZoneNav.Click(args["x"] != null
                        ? new Vector3((float)args["x"], 0f, (float)args["z"]) : (Vector3?)null,
                        (string)args["zone"]);
                else if (zAction == "back")
                    granted = Map.MapZoneNav.Back();
                else if (zAction == "world")
                    Map.MapZoneNav.GoWorld(Minimap.instance ?? throw new InvalidOperationException(
                        "no minimap"), false);
                // ok reports the action's grant; state is the current zone-nav state.
                result = new { ok = granted, state = Map.MapZoneNav.State() };
                return true;
            }

            case "map_pin":                               // add one pin
            {
                // 'plain' adds a vanilla pin; otherwise the pin goes through our store.
                var me = Minimap.instance ?? throw new InvalidOperationException("no minimap");
                // Pins are placed at (x, 0, z); a missing x or z throws.
                var p = new Vector3((float)args["x"], 0f, (float)args["z"]);
                // The name defaults to "test pin".
                string mname = (string)args["name"] ?? "test pin";
                // "plain" adds a vanilla Icon0 pin. Otherwise the color defaults to 0, the note to
                // "", and compass is on only when explicitly true.
                var pin = (bool?)args["plain"] == true
                    ? me.AddPin(p, Minimap.PinType.Icon0, mname, true, false)
                    : Map.MapPins.Create(p, mname, KindArg(args["kind"]),
                        (int?)args["color"] ?? 0, (string)args["note"] ?? "", (bool?)args["compass"] == true);
                // Ticks the pin store before the pin is classified and the store text is read.
                Map.MapPins.Tick(true);
                // Describe takes the player position as its reference point.
                result = new {
                    ok = true,
                    filterCat = Map.MapFilter.Classify(pin).ToString(),
                    info = Map.MapPins.Describe(pin, Me.transform.position),
                    store = Map.MapPins.StoreText() };
                return true;
            }

            case "map_pins":
                // Ticks before the counts are read, as map_pin does.
                Map.MapPins.Tick(true);
                result = new { own = OwnPins((string)args["search"]),
                               stored = Map.MapPins.StoredCount, store = Map.MapPins.StoreText() };
                return true;

            case "map_pin_edit":
            {
                // Looks up an existing pin from the arguments.
                var pin = FindPin(args);
                // When "shared" is present, only the owner is changed; rename, kind, color and
                // other keys in the same call are ignored.
                if (args["shared"] != null)
                {   // set the pin's owner
                    pin.m_ownerID = (long)args["shared"];
                    Map.MapFilter.Changed();
                }
                else
                {
                    // Any field not passed keeps its current value from the pin's meta, and the
                    // name keeps m_name.
                    var cur = Map.MapPins.MetaOf(pin);
                    Map.MapPins.Edit(pin, (string)args["rename"] ?? pin.m_name,
                        args["kind"] != null ? KindArg(args["kind"]) : cur.Kind,
                        (int?)args["color"] ?? cur.Color,
                        (string)args["note"] ?? cur.Note,
                        (bool?)args["compass"] ?? cur.Compass);
                }
                Map.MapPins.Tick(true);
                result = new { info = Map.MapPins.Describe(pin, Me.transform.position),
                               store = Map.MapPins.StoreText() };
                return true;
            }

            case "map_pin_delete":
            {
                var pin = FindPin(args);
                // The name is captured before Delete, so it can still be reported after the pin is
                // gone.
                string name = pin.m_name;
                Map.MapPins.Delete(pin);
                result = new { deleted = name, stored = Map.MapPins.StoredCount,
                    store = Map.MapPins.StoreText() };
                return true;
            }

            case "map_pin_dialog":
            {
                var me = Minimap.instance ?? throw new InvalidOperationException("no minimap");
                // open: new | here | edit
                switch ((string)args["open"])
                {
                // When the world point has no screen position, the dialog opens at the screen
                // centre, for example (960, 540) at 1920x1080.
                case "new":
                {
                    var p = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    if (!Map.MapBig.WorldScreen(me, p, out var s2))
                        s2 = new Vector2(Screen.width / 2f, Screen.height / 2f);
                    Map.MapPinUi.OpenNew(p, s2);
                    break;
                }
                case "here":
                    // Opens the new-pin dialog with no coordinates taken from the arguments.
                    Map.MapPinUi.OpenNewHere();
                    break;
                case "edit":
                {
                    var pin = FindPin(args);
                    // Opens the edit dialog for the found pin with 1 as the second argument.
                    Map.MapPinUi.OpenEdit(pin, 1);
                    break;
                }
                }
                // drive it the way a user would: fields first, then save/cancel
                bool ran = false;
                // TestFill runs only when there is a fill object, save or cancel.
                if (args["fill"] is JObject || (bool?)args["save"] == true || (bool?)args["cancel"] == true)
                {
                    // Without "fill", an empty object is used, so every field passes null.
                    var f = args["fill"] as JObject ?? new JObject();
                    ran = Map.MapPinUi.TestFill((string)f["name"], (string)f["note"], (string)f["kind"],
                        (int?)f["color"], (bool?)f["compass"],
                        (bool?)args["save"] == true, (bool?)args["cancel"] == true);
                }
                // ran stays false when nothing was filled, saved or cancelled.
                result = new { ran, state = Map.MapPinUi.State() };
                return true;
            }

            case "map_pin_menu":
            {
                var me = Minimap.instance ?? throw new InvalidOperationException("no minimap");
                // The menu opens only when "x" is given. "pick" and "confirm" act on whatever menu
                // or dialog is already open.
                if (args["x"] != null)
                {
                    var pin = FindPin(args);
                    if (!Map.MapBig.WorldScreen(me, pin.m_pos, out var s2))
                        s2 = new Vector2(Screen.width / 2f, Screen.height / 2f);
                    Map.MapPinUi.OpenMenu(pin, s2);
                }
                if (args["pick"] != null) Map.MapPinUi.MenuPick((int)args["pick"]);
                // Confirms only when a confirm dialog is open; otherwise the flag does nothing.
                if ((bool?)args["confirm"] == true && ConfirmDialog.IsOpen) ConfirmDialog.TestConfirm();
                // waypoint is the rounded x and z of the current waypoint, or null when none is
                // set.
                result = new {
                    state = Map.MapPinUi.State(),
                    confirmOpen = ConfirmDialog.IsOpen,
                    waypoint = Map.MapWaypoint.Point is Vector3 wp
                        ? new double[] { Math.Round(wp.x), Math.Round(wp.z) } : null };
                return true;
            }

            case "map_panel":                             // drive the panel itself
            {
                var me = Minimap.instance ?? throw new InvalidOperationException("no minimap");
                if (args["list"] != null)
                {
                    Map.MapPrefs.PinList.Value = (bool)args["list"];
                    // A layout is requested after the list preference changes.
                    Map.MapBig.RequestLayout();
                }
                if (args["filters"] != null)
                {
                    Map.MapPrefs.PanelOpen.Value = (bool)args["filters"];
                    // The same layout request follows the filter panel preference.
                    Map.MapBig.RequestLayout();
                }
                if (args["layout"] != null) Map.MapPrefs.Layout.Value = (bool)args["layout"];
                if (args["kind"] != null)
                {
                    // The kind is applied both to the preference and to the vanilla minimap's
                    // selection.
                    var kd = KindArg(args["kind"]);
                    Map.MapPrefs.SelectedKind = kd;
                    Map.MapPins.SelectVanilla(me, kd);
                }
                // Hide runs before show, so a kind passed to both ends up shown.
                if (args["hideKind"] != null) Map.MapPrefs.SetKindShown(KindArg(args["hideKind"]), false);
                if (args["showKind"] != null) Map.MapPrefs.SetKindShown(KindArg(args["showKind"]), true);
                if (args["color"] != null) Map.MapPrefs.PinColor.Value = (int)args["color"];
                if (args["pinSize"] != null)
                {
                    Map.MapPrefs.PinSize.Value = (float)args["pinSize"];
                    // The new pin size is applied to the minimap right after it is written.
                    Map.MapBig.ApplyPinSize(me, true);
                }
                if (args["nameSize"] != null)
                {
                    Map.MapPrefs.NameSize.Value = (float)args["nameSize"];
                    // MapFilter.Changed is called after the name size is written.
                    Map.MapFilter.Changed();
                }
                // Zoom, then toPlayer, then showAll; each later step acts after the earlier ones.
                if (args["zoom"] != null) Map.MapBig.Zoom((float)args["zoom"]);
                if ((bool?)args["toPlayer"] == true) Map.MapBig.ToPlayer();
                if ((bool?)args["showAll"] == true) Map.MapBig.ShowAll();
                if (args["search"] != null) Map.MapPinUi.TestSearch((string)args["search"]);
                // Everything written by this verb is reported back, plus the big map and dialog
                // states and the large-map zoom.
                result = new {
                    big = Map.MapBig.State(),
                    pinDialog = Map.MapPinUi.State(),
                    hiddenKinds = Map.MapPrefs.HiddenPinTypes.Value,
                    zoom = me.LargeZoom,
                    pinSize = Map.MapPrefs.PinSize.Value,
                    nameSize = Map.MapPrefs.NameSize.Value,
                    list = Map.MapPrefs.PinList.Value,
                    filters = Map.MapPrefs.PanelOpen.Value,
                    layout = Map.MapPrefs.Layout.Value };
                return true;
            }

            default:
                // Returns false with result left null when the verb is not a map verb.
                return false;
            }
        }
    }
}
