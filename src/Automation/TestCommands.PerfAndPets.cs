/*
 * Handles test-harness commands for profiling, frame pacing, scene census, client and server perf
 * switches and pets. Each TryHandle method switches on a command name, reads its JSON args, acts
 * on game or server state and fills an anonymous result object, returning false with a null result
 * when the name is not one of its own. Several commands keep state across calls in static members
 * of this partial class: saved frame-rate settings, hidden lights, saved switch values and sampled
 * frame times. A later "off", "reset" or read call therefore only undoes or reports what an
 * earlier call recorded. PetTestPeer and SpawnBeside resolve a target player and spawn a creature
 * beside a point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimMMO.Dungeons;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Covers the profiler, FPS cap, hiding, entrance clearing, support info, light census and
        /// chat layout commands; any other name falls through to return false.
        /// </summary>
        static bool TryHandlePerf(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "perf_profile":
                {
                    // on/off + reset + an optional synthetic burn (name, count,
                    // ms each), then a snapshot of the top systems.
                    if (args["on"] != null) Prof.Enabled.Value = (bool)args["on"];
                    // Reset runs before the burn, so a call with both reset and burn lands the
                    // synthetic samples in freshly cleared figures.
                    if ((bool?)args["reset"] == true) Prof.Reset();
                    if (args["burn"] is JObject burn)
                    {
                        var sys = Prof.Get((string)burn["name"] ?? "test.burn");
                        // Both burn inputs are capped, ms at 50 and count at 100, so one call
                        // blocks the frame for at most about 5 seconds; the defaults, 10 runs of 2
                        // ms, busy-wait about 20 ms.
                        var ms = Math.Min(50.0, (double?)burn["ms"] ?? 2.0);
                        var count = Math.Min(100, (int?)burn["count"] ?? 10);
                        // Each iteration opens its own Prof scope tagged "burn" under the chosen
                        // system, closed by the using when the wait ends, so count becomes the
                        // number of recorded samples.
                        for (var i = 0; i < count; i++)
                            using (Prof.Begin(sys, "burn"))
                            {
                                // Busy-wait rather than sleep: the command runs
                                // on the main thread.
                                var sw = Stopwatch.StartNew();
                                while (sw.Elapsed.TotalMilliseconds < ms) { }
                            }
                    }
                    // Clamped to 1..200 with 15 as the default: top 500 becomes 200, and 0 or a
                    // negative value becomes 1.
                    var top = Math.Max(1, Math.Min((int?)args["top"] ?? 15, 200));
                    // prefix is passed through as given and is null when absent; the per-record
                    // cost is measured over 100000 records and rounded to 0.1 ns only when bench
                    // is true.
                    result = new
                    {
                        snap = Prof.Snapshot(top, (string)args["prefix"]),
                        // Opt-in only.
                        recordNs = (bool?)args["bench"] == true
                            ? (double?)Math.Round(Prof.MeasureRecordNs(100000), 1) : null
                    };
                    return true;
                }

                case "fps_uncap":
                {
                    // Flip the FPS cap at runtime. "on" saves the current target
                    // frame rate and vsync the first time; "off" restores them.
                    bool on = (bool?)args["on"] ?? true;
                    // Missing "on" counts as true, so a bare call uncaps.
                    if (on)
                    {
                        // int.MinValue marks "nothing saved". The save happens only on the first
                        // "on", so repeated "on" calls keep the original settings rather than
                        // overwriting them with the uncapped -1 and 0.
                        if (_savedTarget == int.MinValue)
                        {
                            _savedTarget = Application.targetFrameRate;
                            _savedVsync = QualitySettings.vSyncCount;
                        }
                        // A target of -1 with vsync off removes the frame cap.
                        Application.targetFrameRate = -1;
                        QualitySettings.vSyncCount = 0;
                    }
                    else if (_savedTarget != int.MinValue)
                    {
                        // An "off" with nothing saved changes nothing and only reports the current
                        // values. Restoring clears the sentinel so the next "on" saves afresh.
                        Application.targetFrameRate = _savedTarget;
                        QualitySettings.vSyncCount = _savedVsync;
                        _savedTarget = int.MinValue;
                    }
                    // Reports the values in effect after the change.
                    result = new { target = Application.targetFrameRate, vsync = QualitySettings.vSyncCount };
                    return true;
                }

                case "perf_hide":
                {
                    // what selects "hud", "entrances" or "lights". Any other value changes nothing
                    // and leaves affected at 0, but still returns the light count. hide defaults
                    // to true.
                    var what = (string)args["what"];
                    bool hide = (bool?)args["hide"] ?? true;
                    int affected = 0;
                    // The HUD counts as one object and is touched only once its canvas exists.
                    if (what == "hud" && ValheimMMO.UI.UiKit.Canvas != null)
                    {
                        ValheimMMO.UI.UiKit.Canvas.gameObject.SetActive(!hide);
                        affected = 1;
                    }
                    else if (what == "entrances")
                    {
                        // Every root-level dungeon entrance object.
                        var found = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                            .Where(t => t.parent == null && t.name.StartsWith("ValheimMMO_DungeonEntrance_"))
                            .Select(t => t.gameObject).ToArray();
                        // Matches root transforms by name prefix, so a child object with the same
                        // prefix is not counted.
                        foreach (var go in found)
                        {
                            go.SetActive(!hide);
                            affected++;
                        }
                    }
                    else if (what == "lights")
                    {
                        // Directional lights are never touched. Hiding records each light it
                        // disables, so unhiding restores only those and leaves lights that were
                        // already off alone.
                        if (hide)
                        {
                            // Every enabled light that is not the sun.
                            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
                                .Where(l => l.enabled && l.type != LightType.Directional))
                            { l.enabled = false; HiddenLights.Add(l); affected++; }
                        }
                        else
                        {
                            // Lights destroyed since hiding compare equal to null and are skipped.
                            // The list is cleared afterwards, so a second unhide restores nothing.
                            foreach (var l in HiddenLights)
                                if (l != null) { l.enabled = true; affected++; }
                            HiddenLights.Clear();
                        }
                    }
                    // lights is the number of enabled non-directional lights after the action, for
                    // checking the effect.
                    result = new { what, hidden = hide, affected,
                        lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Count(l =>
                            l.enabled && l.type != LightType.Directional) };
                    return true;
                }

                case "entrance_clear":
                {
                    // Clear the ground around every dungeon and raid entrance and
                    // report what was removed.
                    var before = EntranceClearing.LocationsRemoved;
                    // The Clear calls run inside Select and take effect when ToArray materialises
                    // the query. Each host reports its position rounded to whole units and
                    // whatever Clear returned.
                    var dungeons = DungeonServer.Hosts
                        .Select(h => new { id = h.Def.id, index = h.Index,
                            x = Mathf.Round(h.Position.x), z = Mathf.Round(h.Position.z),
                            cleared = EntranceClearing.Clear(h) })
                        .ToArray();
                    // Raid entrances are cleared the same way, one entry per raid definition.
                    var raids = Raids.RaidDefs.All
                        .Select(r => new { id = r.id, cleared = EntranceClearing.ClearRaid(r) })
                        .ToArray();
                    // The counter delta is taken after both arrays are built, so it covers
                    // dungeons and raids together.
                    result = new { dungeons, raids,
                        locationsRemoved = EntranceClearing.LocationsRemoved - before,
                        removed = EntranceClearing.Removed };
                    return true;
                }

                // Message may be null, in which case notice is null rather than throwing.
                case "donate_info":
                {
                    // The donate page's goal line, the goal's short forms and the
                    // server's support notice.
                    result = new
                    {
                        goalLine = Social.DonatePage.Open(true),
                        goal = Social.DonationGoal.Line,
                        disabled = Social.DonationGoal.Short,
                        notice = Server.SupportNotice.Message?.Value
                    };
                    return true;
                }

                case "kofi":
                {
                    // The support link's URL, and what opening it reported.
                    result = new { url = Social.KofiLink.Url, opened = Social.KofiLink.Open(true) };
                    return true;
                }

                // Directional lights are left out. realTime counts every other light, even
                // disabled ones.
                case "lights_census":
                {
                    // Which prefabs are carrying live lights, biggest first.
                    var real = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
                        .Where(l => l.type != LightType.Directional).ToArray();
                    // realTimeEnabled and sources count only lights that are enabled and whose
                    // object is active in the hierarchy.
                    result = new
                    {
                        realTime = real.Length,
                        realTimeEnabled = real.Count(l => l.enabled && l.gameObject.activeInHierarchy),
                        sources = real.Where(l => l.enabled && l.gameObject.activeInHierarchy)
                            // Group by the root name: most light sources are an
                            // unnamed child of a named prefab.
                            .GroupBy(l => (l.transform.root != null ? l.transform.root.name : l.name).Replace("(Clone)", ""))
                            .OrderByDescending(g => g.Count()).Take(25)
                            .ToDictionary(g => g.Key, g => g.Count())
                    };
                    // Keys drop "(Clone)", so three spawned "Torch(Clone)" roots report as
                    // "Torch": 3. Only the 25 largest groups are kept, and group keys are unique,
                    // so ToDictionary cannot clash.
                    return true;
                }

                case "chat_layout":
                {
                    // Where every chat element actually rendered, by name, in
                    // world corners (bottom-left and top-right).
                    var chat = Chat.instance;
                    // Before the chat exists, this still succeeds, with ready false, so the caller
                    // can poll.
                    if (chat == null) { result = new { ready = false }; return true; }
                    // The tab bar is looked up by name under the mod's canvas and is null when
                    // either is missing.
                    var tabs = ValheimMMO.UI.UiKit.Canvas != null
                        ? ValheimMMO.UI.UiKit.Canvas.Find("ValheimMMO_ChatTabs") : null;
                    // Describes one component, or null for a null one. A component without a
                    // RectTransform keeps all-zero corners. The name is built from parents up to,
                    // but not including, the chat: a "Text" under "Viewport" under "Input" reads
                    // "Input/Viewport/Text".
                    object Of(Component c)
                    {
                        if (c == null) return null;
                        var rt = c.transform as RectTransform;
                        var corners = new Vector3[4];
                        if (rt != null) rt.GetWorldCorners(corners);
                        var named = c.name;
                        for (var p = c.transform.parent; p != null && p != chat.transform; p = p.parent)
                            named = p.name + "/" + named;

                        // Whether the element sits under a mask, and how TMP
                        // lays its text out.
                        var masks = c.GetComponentsInParent<RectMask2D>(true).Length +
                            c.GetComponentsInParent<Mask>(true).Length;
                        // Margin, overflow and preferred height apply only to TMP text; other
                        // components report null, null and 0.
                        string margin = (c as TMPro.TMP_Text) != null
                            ? (c as TMPro.TMP_Text).margin.ToString() : null;
                        string overflow = (c as TMPro.TMP_Text) != null
                            ? (c as TMPro.TMP_Text).overflowMode.ToString() : null;
                        float preferredH = (c as TMPro.TMP_Text) != null
                            ? Mathf.Round((c as TMPro.TMP_Text).preferredHeight) : 0f;

                        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                        // indexes 0 and 2 give bl and tr. masks counts RectMask2D and Mask on the
                        // element itself and on every ancestor, inactive ones included.
                        return new { name = named, active = c.gameObject.activeInHierarchy,
                                     type = c.GetType().Name,
                                     bl = new[] { Mathf.Round(corners[0].x), Mathf.Round(corners[0].y) },
                                     tr = new[] { Mathf.Round(corners[2].x), Mathf.Round(corners[2].y) },
                                     masks, margin, overflow, preferredH };
                    }
                    // text, placeholder and viewport come from the input field and are null when
                    // it is missing; screen gives the size to compare the corners against.
                    result = new
                    {
                        chatWindow = Of(chat.m_chatWindow),
                        output = Of(chat.m_output),
                        input = Of(chat.m_input),
                        text = Of(chat.m_input != null ? chat.m_input.textComponent : null),
                        placeholder = Of(chat.m_input != null ? chat.m_input.placeholder : null),
                        viewport = Of(chat.m_input != null ? chat.m_input.textViewport : null),
                        tabs = tabs == null ? null : Of(tabs),
                        screen = new[] { Screen.width, Screen.height }
                    };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a fresh map on each call from the names perf_set accepts to the live config
        /// entries. An entry may be null, and both perf_set paths that read the map check for that.
        /// </summary>
        static Dictionary<string, ConfigEntry<bool>> PerfEntries()
        {
            return new Dictionary<string, ConfigEntry<bool>>
            {
                { "TeleportPreload", QuickWins.ClientPerf.TeleportPreload },
                { "TeleportFastLanding", QuickWins.ClientPerf.TeleportFast },
                { "SceneIdleSkip", QuickWins.ClientPerf.SceneSkip },
                { "StagedDungeonRooms", QuickWins.ClientPerf.StagedRooms },
                { "TerrainNoPause", QuickWins.RuntimePerf.TerrainNoPause },
                { "GroundCollisionSkip", QuickWins.RuntimePerf.CollisionSkip },
                { "QuietLogs", QuickWins.RuntimePerf.QuietLogs },
                { "BuildingSupportDelay", QuickWins.RuntimePerf.WearDelay },
                { "ServerTerrainNoPause", QuickWins.RuntimePerf.ServerTerrainNoPause },
                { "ServerGroundCollisionSkip", QuickWins.RuntimePerf.ServerCollisionSkip },
                { "ServerQuietLogs", QuickWins.RuntimePerf.ServerQuietLogs },
                { "ServerBuildingSupportDelay", QuickWins.RuntimePerf.ServerWearDelay }
            };
        }

        /// <summary>
        /// Covers perf switches, frame sampling, terrain backlog, nearby counts, player state,
        /// object moves and a test error line; returns false for anything else.
        /// </summary>
        static bool TryHandlePerfSwitches(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "perf_set":
                {
                    // A JSON object of bool switches by name:
                    // {"TeleportPreload": false}. {"reset": true} first restores
                    // the saved values.
                    var map = PerfEntries();
                    // Reset restores every saved original and empties the store before any other
                    // property in the same call is applied, so new changes save from the restored
                    // values.
                    if ((bool?)args["reset"] == true)
                    {
                        foreach (var kv in PerfSaved) map[kv.Key].Value = kv.Value;
                        PerfSaved.Clear();
                    }
                    // Every other property must name a switch. An unknown name throws, and
                    // switches set earlier in the same call stay set.
                    foreach (var p in args.Properties().Where(p => p.Name != "reset"))
                    {
                        if (!map.TryGetValue(p.Name, out var entry) || entry == null)
                            throw new ArgumentException("no perf switch " + p.Name);
                        // Only the first change since the last reset saves the original. Setting
                        // true to false and then back to true still keeps true as the saved value.
                        if (!PerfSaved.ContainsKey(p.Name)) PerfSaved[p.Name] = entry.Value;
                        // The cast throws when the JSON value is not a boolean.
                        entry.Value = (bool)p.Value;
                    }
                    // Returns the current value of every switch whose entry exists, not only the
                    // ones changed.
                    result = map.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value.Value);
                    return true;
                }

                case "perf_frames":
                {
                    // Client frame times over a window: "start" clears and
                    // begins sampling, anything else reads the figures back.
                    if ((string)args["op"] == "start")
                    {
                        // Starting clears earlier samples. The sampler object is created once and
                        // kept across scene loads, so later starts only clear the list.
                        PerfFrameMs.Clear();
                        if (_perfSampler == null)
                        {
                            var go = new GameObject("ValheimMMO_PerfFrames");
                            UnityEngine.Object.DontDestroyOnLoad(go);
                            _perfSampler = go.AddComponent<PerfFrameSampler>();
                        }
                        result = new { started = true };
                    }
                    else
                    {
                        // Reading copies and sorts the samples without stopping sampling.
                        var f = PerfFrameMs.ToArray();
                        Array.Sort(f);
                        // Nearest-rank percentile: index ceil(n*q)-1, clamped to the array. With
                        // 200 frames, p95 reads index 189 and q 1.0 reads index 199, the maximum;
                        // no frames gives 0.
                        double P(double q) => f.Length == 0 ? 0 : Math.Round(f[Math.Min(Math.Max(0, (int)Math.Ceiling(f.Length * q) - 1), f.Length - 1)], 2);
                        result = new { frames = f.Length,
                            avgMs = f.Length == 0 ? 0 : Math.Round(f.Average(), 2),
                            p95 = P(0.95), p99 = P(0.99), maxMs = P(1.0) };
                    }
                    return true;
                }

                case "perf_terrain":
                {
                    // Heightmap backlog, read through HeightmapBuilder's private
                    // fields: non-zero means terrain work is queued.
                    var backlog = -1;
                    // Takes the builder's own lock while counting the queue. Any failure along the
                    // way leaves backlog at -1, so -1 means "could not read" rather than an empty
                    // queue.
                    try
                    {
                        var inst = AccessTools.Field(typeof(HeightmapBuilder), "m_instance").GetValue(null);
                        lock (AccessTools.Field(typeof(HeightmapBuilder), "m_lock").GetValue(inst))
                            backlog = ((System.Collections.ICollection)AccessTools.Field(typeof(HeightmapBuilder), "m_toBuild").GetValue(inst)).Count;
                    }
                    catch (Exception) { }
                    result = new { backlog, prefix = QuickWins.RuntimePerf.State() };
                    return true;
                }

                case "perf_pieces":
                {
                    // Piece count loaded near a point.
                    var at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    var r = (float?)args["radius"] ?? 100f;
                    var found = new List<ZDO>();
                    var zone = ZoneSystem.GetZone(at);
                    // The radius becomes an area size of r/64, truncated, plus one: 100 gives 2.
                    // The search can reach past the radius, which the distance check below trims.
                    ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance((int)(r / 64f) + 1, 0, false), found, null);
                    var pieces = 0;
                    // Objects further than the radius on the XZ plane are skipped, and only
                    // prefabs carrying a Piece count. loadedObjects is the total before that
                    // filter.
                    foreach (var z in found)
                    {
                        if (Utils.DistanceXZ(z.GetPosition(), at) > r) continue;
                        var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                        if (prefab != null && prefab.GetComponent<Piece>() != null) pieces++;
                    }
                    result = new { loadedPieces = pieces, loadedObjects = found.Count };
                    return true;
                }

                case "perf_rooms":
                {
                    // Room count loaded near the local player.
                    var at = Me.transform.position;
                    int rooms = 0;
                    // Uses the full 3D distance, squared, against 50 units, so rooms far above or
                    // below the player are not counted.
                    foreach (var r in UnityEngine.Object.FindObjectsOfType<global::Room>())
                        if ((r.transform.position - at).sqrMagnitude <= 50 * 50) rooms++;
                    result = new { loadedRooms = rooms };
                    return true;
                }

                case "perf_player":
                {
                    // The local player, read on the client.
                    var rb = Me.GetComponent<Rigidbody>();
                    // velY is 0 when the player has no Rigidbody.
                    result = new
                    {
                        teleporting = Me.IsTeleporting(),
                        position = new[] { Me.transform.position.x, Me.transform.position.y, Me.transform.position.z },
                        ground = ZoneSystem.instance.GetGroundHeight(Me.transform.position),
                        zoneLoaded = ZoneSystem.instance.IsZoneLoaded(Me.transform.position),
                        health = Me.GetHealth(),
                        velY = rb != null ? rb.linearVelocity.y : 0f
                    };
                    return true;
                }

                case "perf_move":
                {
                    // Move the local instance of an object to (x, z) and push the
                    // new position into its ZDO too.
                    var zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such object here");
                    // The object must be both known to the ZDO manager and instantiated here; each
                    // case throws its own message.
                    var go = ZNetScene.instance.FindInstance(zdo)?.gameObject;
                    if (go == null) throw new ArgumentException("not loaded here");
                    // Only x and z move; the current height is kept.
                    var target = new Vector3((float)args["x"], go.transform.position.y, (float)args["z"]);
                    var rb = go.GetComponent<Rigidbody>();
                    // The Rigidbody position is set and its velocity zeroed so physics neither
                    // pulls it back nor keeps the old momentum.
                    if (rb != null)
                    {
                        rb.position = target;
                        rb.linearVelocity = Vector3.zero;
                    }
                    go.transform.position = target;
                    // The ZDO gets the same position, so what this client reports matches where
                    // the object now stands.
                    zdo.SetPosition(target);
                    result = new { moved = true, position = new[] { target.x, target.y, target.z } }; return true;
                }

                case "log_error":
                    // Emit a real error log line, so the harness can check the
                    // path that counts them.
                    Plugin.Log.LogError("perf-test error line: " + (string)args["text"]);
                    result = new { logged = true }; return true;
            }
            return false;
        }

        // Pets dev hooks: drive the pet client and server and read state back.

        static bool TryHandlePets(string cmd, JObject args, out object result)
        {
            // Covers pet state, summon, feed, grants, account views and the tame, break-free, drop
            // and vanilla checks; returns false for anything else.
            result = null;
            switch (cmd)
            {
                case "pets_state":
                    // A client, or a host with a local player, gets the client state and panel
                    // counts, plus server state when the pet server is active. A dedicated server
                    // with no local player gets the bare server state.
                    result = Player.m_localPlayer != null || !TestBridge.IsServer
                        ? (object)new { client = Pets.PetClient.State(),
                            shown = new { collected = ValheimMMO.UI.PetsPanel.ShownCollected, total = ValheimMMO.UI.PetsPanel.ShownTotal },
                            server = Pets.PetServer.Active ? Pets.PetServer.State() : null }
                        : Pets.PetServer.State();
                    return true;

                case "pet_summon":
                {
                    var want = (string)args["species"] ?? "off";
                    // A missing species or "off" becomes an empty string for Summon.
                    Pets.PetClient.Summon(want == "off" ? "" : want);
                    result = new { requested = want };
                    return true;
                }

                case "pet_feed":
                {
                    // The raw feed request, with any food name.
                    var parts = ((string)args["zdo"] ?? "").Split(':');
                    // The zdo must be exactly "user:id". The numeric parses throw on bad numbers.
                    // food is sent unchecked, even when null.
                    if (parts.Length != 2) throw new ArgumentException("zdo: 'user:id'");
                    Pets.PetClient.RawFeed(new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])),
                        (string)args["food"]);
                    result = new { sent = true }; return true;
                }

                case "pet_tame_test":
                    // Defaults to the Boar prefab; name may be null.
                    result = TameTest((string)args["prefab"] ?? "Boar", (string)args["name"]);
                    return true;

                case "pet_grant":
                {
                    // name is required; revoke applies only when it is explicitly true.
                    var who = (string)args["name"] ?? throw new ArgumentException("name");
                    result = Pets.PetServer.AdminGrant(who, (string)args["species"],
                        (bool?)args["revoke"] == true);
                    return true;
                }

                case "pet_account":
                {
                    // One account's collection, by name or account key.
                    var who = (string)args["name"];
                    // An explicit account key wins over one derived from the name, and having
                    // neither throws. The character info is included only when a name was given.
                    var account = (string)args["account"]
                        ?? (who != null ? Pets.PetServer.AccountKeyOf(who)
                            : throw new ArgumentException("account or name"));
                    result = new { account = Pets.PetServer.AccountView(account),
                        character = who != null ? Pets.PetServer.AdminInfo(who) : null,
                        server = Pets.PetServer.State() };
                    return true;
                }

                case "pet_breakfree_test":
                    // `force` is on unless set to false.
                    result = BreakFreeTest((string)args["prefab"] ?? "Troll",
                        (string)args["name"], (bool?)args["force"] != false);
                    return true;

                case "pet_drop_roll":
                    // Stage one reward and roll it (Pets.PetRewards.Test).
                    result = Pets.PetRewards.Test((string)args["kind"] ?? "crypt",
                        (string)args["name"] ?? throw new ArgumentException("name"),
                        (string)args["arg"], (bool?)args["force"] == true,
                        (bool?)args["skipQuest"] == true);
                    return true;

                case "vanilla_tame_check":
                    // Defaults to the Wolf prefab.
                    result = VanillaTameCheck((string)args["prefab"] ?? "Wolf", (string)args["name"]);
                    return true;
            }
            return false;
        }

        // The peer a test targets: a name wins; otherwise the local player on a
        // host, else the first connected peer. Returns the peer and its current
        // position.
        static long PetTestPeer(string name, out string who, out Vector3 at)
        {
            // Requires the pet server to be running in this process.
            if (!Pets.PetServer.Active)
                throw new InvalidOperationException("pets: run this on the server (or the host)");
            // With no peers connected, FirstOrDefault gives 0.
            var peer = name != null
                ? Pets.PetServer.PeerOfName(name)
                : (Player.m_localPlayer != null && !ZNet.instance.IsDedicated()
                    ? ZNet.GetUID()
                    : ZNet.instance.GetPeers().Select(p => p.m_uid).FirstOrDefault());
            // Peer 0 yields no name, and the check below then throws. It also throws when the
            // peer's name or position cannot be found.
            who = peer != 0 ? Pets.PetServer.NameOfPeer(peer) : null;
            var pos = peer == 0 ? null : Pets.PetServer.PositionOf(peer);
            if (who == null || pos == null) throw new ArgumentException("no such player online");
            at = pos.Value;
            return peer;
        }

        // A normal-rank instance of the prefab, `distance` along +x from `at`,
        // lifted onto the ground.
        static Character SpawnBeside(string prefabName, Vector3 at, float distance)
        {
            // Null when the scene or the prefab is missing, and either case throws.
            var prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null) throw new ArgumentException("no prefab '" + prefabName + "'");
            var spot = at + new Vector3(distance, 0f, 0f);
            // The spawn height is the higher of the point and the ground, plus 0.2: at y 30 over
            // ground at 32 it spawns at 32.2. Without a zone system, the point's own height is
            // kept.
            if (ZoneSystem.instance != null)
                spot.y = Mathf.Max(spot.y, ZoneSystem.instance.GetGroundHeight(spot)) + 0.2f;
            var go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            var c = go.GetComponent<Character>();
            // A non-creature prefab is destroyed through ZNetScene before throwing, so no stray
            // object is left behind.
            if (c == null) { ZNetScene.instance.Destroy(go); throw new ArgumentException("'" + prefabName + "' is not a creature"); }
            // The rank is forced to Normal so tests start from a known rank.
            MobLevels.SetRank(c, MobRank.Normal);
            return c;
        }
    }
}
