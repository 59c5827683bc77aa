/*
 * Answers named test commands about item stands, camp stations and profession tools, play
 * statistics, server metrics, the stuck-rescue feature, and balance and client-error telemetry,
 * each by calling into the mod's own services and reporting what they return. Every TryHandle
 * method switches on the command string; on a match it fills result and returns true, and
 * otherwise it leaves result null and returns false. Arguments come from a JObject, where a
 * missing key reads as null and most numbers fall back to a fixed default through a nullable cast
 * and ??. Several handlers change state first and then read it back, so the reply shows the state
 * after the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Test-harness command handlers for the automated QA pass.
    /// </summary>
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true if <paramref name="cmd"/> was handled here.
        /// </summary>
        static bool TryHandleStandItems(string cmd, JObject args, out object result)
        {
            // Setting result to null first satisfies the out parameter on the fall-through path;
            // each matched case overwrites it before returning true.
            result = null;
            switch (cmd)
            {
                case "standitem_item":
                {
                    // A missing "item" key gives a null name, which is passed to Eligible and
                    // echoed back unchanged.
                    var name = (string)args["item"];
                    result = new
                    {
                        item = name,
                        eligible = QuickWins.StandItems.Eligible(name),
                    };
                    return true;
                }

                case "standitem_plain":
                {
                    // FindPlain searches Me's inventory; when it returns null, the ?. and ?? chain
                    // reports found false and stack 0 instead of throwing.
                    var it = QuickWins.StandItems.FindPlain(
                        Me.GetInventory(), (string)args["item"]);
                    result = new
                    {
                        found = it != null,
                        stack = it?.m_stack ?? 0,
                    };
                    return true;
                }

                case "standitem_stands":
                {
                    // This lists every ItemStand in the scene whose net view exists and is valid,
                    // in FindObjectsOfType order and with no distance limit; distance is reported
                    // so a test can tell the stands apart. The @using property name is escaped
                    // only because using is a C# keyword.
                    result = UnityEngine.Object.FindObjectsOfType<ItemStand>()
                        .Where(s => s != null && s.m_nview != null
                                    && s.m_nview.IsValid())
                        .Select(s => new
                        {
                            name = s.name,
                            @using = s.HaveAttachment(),
                            supported = s.HaveSupport(),
                            item = s.GetAttachedItem(),
                            distance = (s.transform.position
                                        - Me.transform.position).magnitude,
                        })
                        .ToArray();
                    return true;
                }

                case "standitem_use":
                {
                    // Index-addressed because two stands of the same kind
                    // can sit side by side, and "the first stand" is not
                    // one stand.
                    int idx = (int?)args["index"] ?? 0;
                    // Only stands under 8 m away are kept, nearest first, so an index picks by
                    // rank of distance. For example, with stands at 3 m, 5 m and 9 m, the 9 m one
                    // is dropped, index 1 picks the 5 m stand and index 2 finds nothing. A
                    // negative index makes Skip return the whole list, so it acts like 0.
                    var stands = UnityEngine.Object.FindObjectsOfType<ItemStand>()
                        .Where(s => s != null && s.m_nview != null
                                    && s.m_nview.IsValid()
                                    && (s.transform.position
                                        - Me.transform.position).magnitude < 8f)
                        .OrderBy(s => (s.transform.position
                                       - Me.transform.position).magnitude)
                        .ToArray();
                    var stand = stands.Skip(idx).FirstOrDefault();
                    if (stand == null)
                        throw new InvalidOperationException(
                            "no player-built item stand within 8 m");

                    var inv = Me.GetInventory();
                    // The first bag entry whose shared name equals the "item" argument exactly is
                    // used; other stacks of the same name are ignored.
                    var item = inv.GetAllItems().FirstOrDefault(
                        b => b.m_shared.m_name == (string)args["item"]);
                    if (item == null)
                        throw new InvalidOperationException(
                            "none of that in the bags");

                    // The count is taken before UseItem runs, so it is the amount held before
                    // placement; the handler does not count again afterwards.
                    int before = inv.CountItems(item.m_shared.m_name);
                    bool ok = stand.UseItem(Me, item);
                    result = new
                    {
                        ok,
                        plain = QuickWins.StandItems.IsPlain(item),
                        before,
                        stand = stand.name,
                    };
                    return true;
                }

                case "standitem_take":
                {
                    // For putting a display to rights again after a test
                    // left one hanging.
                    var stand = UnityEngine.Object.FindObjectsOfType<ItemStand>()
                        .Where(s => s != null && s.m_nview != null
                                    && s.m_nview.IsValid()
                                    && (s.transform.position
                                        - Me.transform.position).magnitude < 8f)
                        .OrderBy(s => (s.transform.position
                                       - Me.transform.position).magnitude)
                        .FirstOrDefault();
                    if (stand == null)
                        throw new InvalidOperationException(
                            "no player-built item stand within 8 m");
                    // The Interact arguments are passed as given; now_using is read afterwards, so
                    // it shows whether the stand still holds an attachment once the interaction
                    // returns.
                    bool ok = stand.Interact(Me, true, false);
                    result = new
                    {
                        ok,
                        now_using = stand.HaveAttachment(),
                    };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handles camp-station queries and profession-tool setup, returning a snapshot taken after
        /// any requested changes.
        /// </summary>
        static bool TryHandleStations(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "camp_stations":
                {
                    // With no "radius" argument the search covers 40 units around Me's position,
                    // captured once so every distance below is measured from the same point.
                    float radius = (float?)args["radius"] ?? 40f;
                    Vector3 at = Me.transform.position;
                    // Nearby, not all of them.
                    var stations = World.Builds.CampStations.Near(at, radius)
                        .OrderBy(s => (s.transform.position - at).sqrMagnitude)
                        .Select(s => new
                        {
                            name = s.m_name,
                            kind = global::Utils.GetPrefabName(s.gameObject),
                            in_range = s.InUseDistance(Me),
                            level = s.GetLevel(),
                            distance = Math.Round(
                                (s.transform.position - at).magnitude, 1),
                            supported = World.Builds.CampStations.IsSupported(s),
                            roof = World.Builds.CampStations.HasRoofOver(s),
                            sheltered = World.Builds.CampStations
                                .HasShelterBehind(s),
                            valid = s.m_nview != null && s.m_nview.IsValid(),
                        })
                        .ToList();
                    // crafting is null when GetCurrentCraftingStation returns null; count equals
                    // the length of the stations list.
                    result = new
                    {
                        at = new[] { at.x, at.y, at.z },
                        crafting = Me.GetCurrentCraftingStation()?.m_name,
                        count = stations.Count,
                        stations,
                    };
                    return true;
                }

                case "tool_status":
                {
                    // The give, remove and grant steps run in that order and independently, so one
                    // call can do any mix of them.
                    string give  = (string)args["give"];
                    string remove = (string)args["remove"];
                    if (give != null)
                    {
                        // An unknown tool name throws ArgumentException through the throw
                        // expression before anything is given.
                        var tool = Professions.ProfessionTools.Find(give)
                                   ?? throw new ArgumentException("no tool " + give);
                        Professions.ProfessionTools.Give(Me, tool);
                    }
                    // remove is mapped through Loot.Reforge.ItemName before exactly one item is
                    // removed from the inventory.
                    if (remove != null) Me.GetInventory().RemoveItem(Loot.Reforge.ItemName(remove), 1);

                    // Grant runs only when "grant" is present and true; otherwise granted is 0 and
                    // GrantAll is not called.
                    int granted = (bool?)args["grant"] == true
                        ? Professions.ProfessionTools.GrantAll(Me) : 0;
                    // The tool list is built after the give, remove and grant steps, so carried
                    // reflects them. carried is true when CountOf finds at least one of the tool's
                    // prefab.
                    result = new
                    {
                        granted,
                        tools = Professions.ProfessionTools.All.Select(t => new
                        {
                            name = t.Name, prefab = t.Prefab,
                            profession = t.Profession, @group = t.Group,
                            carried = Loot.Reforge.CountOf(Me, t.Prefab) > 0,
                        }).ToArray(),
                        carries_any = Professions.ProfessionTools.CarriesAny(Me),
                    };
                    return true;
                }

                case "tool_reforge_probe":
                {
                    // Salvage and reforge in one round trip: says what the
                    // label will say, without drawing it.
                    var it = GearAt(args, true);
                    // The tool chosen for this item decides which prefab is checked for carries;
                    // CanSalvage and CanRaise results are returned as the strings they produce.
                    var tool = Professions.ProfessionTools.ForSalvageOrReforge(it);
                    bool carries = Loot.Reforge.CountOf(Me, tool.Prefab) > 0;
                    string salvage = Loot.Reforge.CanSalvage(Me, it, true);
                    string reforge = Loot.Reforge.CanRaise(Me, it, true, false);
                    result = new
                    {
                        profession = tool.Name,
                        carries,
                        salvage,
                        reforge,
                        at = Me.GetCurrentCraftingStation()?.m_name,
                    };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports the mod's play statistics as shown on the statistics page, or clears them.
        /// </summary>
        static bool TryHandleStatistics(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "stats_read":
                {
                    // Read the mod's own account, not the engine's.
                    var me = Me;
                    // The stats record is fetched once and used only for totals; cards and
                    // sections come from the page builders.
                    var s  = Progression.PlayStats.Of(me);
                    result = new
                    {
                        // Every card the user sees, already formatted, in
                        // the same order.
                        cards = UI.StatisticsPage.Cards(me).Select(c =>
                            new { c.Id, c.Label, c.Value, c.Text })
                            .ToArray(),
                        sections = UI.StatisticsPage.Sections(me).Select(sec =>
                            new { sec.Title,
                                  lines = sec.Lines.Select(l =>
                                      new { l.Id, l.Label, l.Value, l.Text })
                                      .ToArray() })
                            .ToArray(),
                        days = Progression.PlayStats.Recent(me)
                            .Select(d => new
                            {
                                date  = d.Key.ToString("yyyy-MM-dd"),
                                level = d.Value?.lv,
                                kills = d.Value?.Kills,
                            })
                            .ToArray(),
                        totals = new
                        {
                            played = s.played, foot = s.foot, ride = s.ride,
                            sail = s.sail, raids = s.raids, since = s.since,
                        },
                    };
                    return true;
                }

                case "stats_reset":
                    // The reset is not followed by a read, so the reply only confirms that the
                    // call returned.
                    Progression.PlayStats.Reset(Me);
                    result = new { ok = true };
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Samples the server's frame metrics alongside the performance snapshot.
        /// </summary>
        static bool TryHandleStatus(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "status_sample":
                {
                    // Current may be null; active then reports false and every field taken from it
                    // is null.
                    var s = Server.Metrics.Current;
                    // The snapshot is indexed by string keys; if it is null, p95 and avg come back
                    // null, and a missing key also casts to null.
                    var p = Server.Metrics.Perf.Snapshot();
                    result = new
                    {
                        active   = s != null,
                        fps      = s?.fps,
                        frameAvg = s?.frameAvg,
                        frameP95 = s?.frameP95,
                        frameMax = s?.frameMax,
                        p95      = (float?)p?["frameMsP95"],
                        avg      = (float?)p?["frameMsAvg"],
                        players  = s?.players,
                    };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drives the stuck-rescue feature: starting it, reading its state, asking what it would
        /// decide, and clearing cooldowns.
        /// </summary>
        static bool TryHandleStuck(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "stuck_start":
                    // instant: skip the channel so the test doesn't have to wait
                    // out the countdown.
                    result = new { started = World.Stuck.Start(
                                         instant: (bool?)args["instant"] == true),
                                 channeling = World.Stuck.Channeling };
                    return true;

                case "stuck_state":
                {
                    // Each coordinate is rounded to one decimal by scaling: 12.34 becomes 123.4,
                    // rounds to 123, and divides back to 12.3. Mathf.Round sends exact halves to
                    // the even neighbour, so a scaled 122.5 gives 12.2.
                    var p = Me.transform.position;
                    result = new { channeling = World.Stuck.Channeling,
                                   detail = World.Stuck.LastMessage,
                                   x = Mathf.Round(p.x * 10) / 10, y = Mathf.Round(p.y * 10) / 10,
                                   z = Mathf.Round(p.z * 10) / 10 };
                    return true;
                }

                case "stuck_check":
                {
                    // Which destination the named requester would get from
                    // the given position, or why it would be refused.
                    long peer = Dungeons.DungeonServer.PeerOf((string)args["name"]);
                    var from = new Vector3((float?)args["x"] ?? 0f, (float?)args["y"] ?? 0f, (float?)args["z"] ?? 0f);
                    // The integer "kind" is cast straight to the enum, with 0 when missing. Decide
                    // returns a refusal reason, and null counts as accepted. The second out value
                    // is discarded, and the destination is rounded to whole units.
                    string why = World.Stuck.Decide(peer, (World.Stuck.Kind)((int?)args["kind"] ?? 0), from,
                                                    out var to, out _, out bool sheltered, out string tag);
                    result = new
                    {
                        accepted = why == null, why, tag,
                        to = new[] { Mathf.Round(to.x), Mathf.Round(to.y), Mathf.Round(to.z) },
                        sheltered,
                    };
                    return true;
                }

                case "stuck_reset":
                    // Cooldowns are cleared for the given name, which is passed through even when
                    // it is null.
                    World.Stuck.ResetCooldowns((string)args["name"]);
                    result = new { ok = true };
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Exercises the balance telemetry store and the client-error pipeline, covering both the
        /// server and the client side.
        /// </summary>
        static bool TryHandleTelemetry(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "balance_state":
                    // The test state is returned as the service builds it, without wrapping.
                    result = Server.Balance.TestState();
                    return true;

                case "balance_reset":
                    // Forget the accumulated totals and the counting flag.
                    Server.Balance.TestReset();
                    // State is read again after the reset, so one call both clears it and shows
                    // the cleared state.
                    result = Server.Balance.TestState();
                    return true;

                case "balance_event":
                    // Missing strings pass as null, while amount, level and group default to 0;
                    // group is an integer here but a string in balance_query.
                    result = Server.Balance.TestEvent(
                        kind:    (string)args["kind"],
                        name:    (string)args["name"],
                        amount:  (double?)args["amount"] ?? 0,
                        cause:   (string)args["cause"],
                        content: (string)args["content"],
                        level:   (int?)args["level"] ?? 0,
                        group:   (int?)args["group"] ?? 0);
                    return true;

                case "balance_flush":
                {
                    // Write out whatever has accumulated and hand the file
                    // back, so a numeric check can read a real record set
                    // rather than racing the timer.
                    Server.Balance.FlushNow();
                    // The file path comes from today's UTC date as yyyyMMdd, written after the
                    // flush; content is null when no file exists at that path.
                    string ymd = DateTime.UtcNow.ToString("yyyyMMdd");
                    string p = Server.Balance.PathFor(ymd);
                    result = new
                    {
                        path = p,
                        content = System.IO.File.Exists(p)
                            ? System.IO.File.ReadAllText(p) : null,
                    };
                    return true;
                }

                case "balance_query":
                    // days defaults to 7 and level to 0; the string filters pass as null when
                    // absent.
                    result = Server.Balance.Query(
                        days:   (int?)args["days"]   ?? 7,
                        band:   (string)args["band"],
                        classId: (string)args["class"],
                        group:  (string)args["group"],
                        level:  (int?)args["level"]  ?? 0,
                        detail: (string)args["detail"]);
                    return true;

                case "balance_raw":
                    // Read what has really been written.
                    result = Server.Balance.QueryRaw(
                        days: (int?)args["days"] ?? 7);
                    // With no "days" argument this also looks back 7 days, reading what has been
                    // written rather than the in-memory totals.
                    return true;

                case "balance_rollup":
                    result = Server.Balance.TestRollup();
                    return true;

                case "balance_synth":
                    // Default thresholds are 30 minutes, 3 players and 20 percent, each replaced
                    // when its argument is present.
                    result = Server.Balance.TestSynth(
                        minMinutes: (int?)args["minMinutes"] ?? 30,
                        minPlayers: (int?)args["minPlayers"] ?? 3,
                        pct:        (double?)args["pct"]     ?? 20);
                    return true;

                case "errors_state":
                    // The list call passes MaxEntries as the count and null as its second
                    // argument.
                    result = new {
                        server = Server.ClientErrors.ServerState(),
                        recent = Server.ClientErrors.List(Server.ClientErrors.MaxEntries, null),
                    };
                    return true;

                case "errors_inject":
                    // Drives the server half directly, without a client.
                    result = new {
                        stored = Server.ClientErrors.Accept(new Server.ClientErrors.Report {
                            Sid     = (string)args["sid"] ?? "",
                            Type    = (string)args["type"] ?? "Exception",
                            Message = (string)args["message"] ?? "",
                            Stack   = (string)args["stack"] ?? "",
                            Mod     = (string)args["mod"] ?? "0.39.9", Game = "test", Os = "test",
                            Unity   = "test", Scene = "Meadows",
                            At      = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        }),
                    };
                    return true;

                case "errors_flush":
                    // The flush runs before the file is read, so the returned content includes
                    // entries accepted earlier in the run; it is null if the file is absent.
                    Server.ClientErrors.FlushNow();
                    result = new {
                        path    = Server.ClientErrors.FilePath,
                        content = System.IO.File.Exists(Server.ClientErrors.FilePath)
                            ? System.IO.File.ReadAllText(Server.ClientErrors.FilePath) : null,
                    };
                    return true;

                case "errors_clean":
                    // Forget the test entries carrying the given prefix.
                    result = new { removed = Server.ClientErrors.RemoveTestEntries(
                        (string)args["prefix"] ?? "[telemetry-test]") };
                    return true;

                case "error_throw":
                {
                    // A real exception with a real stack, carrying a user
                    // path, logged through UnityEngine.Debug.LogException.
                    try
                    {
                        // The exception is thrown from the named helper and caught here, so it
                        // never leaves this handler; it is handed to LogException with its stack
                        // intact.
                        ThrowTestError((string)args["msg"] ??
                            @"[telemetry-test] failed to read C:\Users\Bob Tester\AppData\LocalLow\IronGate\x.json");
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogException(e);
                    }
                    // The client state is read after logging, so it shows how the logged exception
                    // was handled.
                    result = Server.ClientErrors.ClientState();
                    return true;
                }

                case "error_submit":
                    // Drives the upload the real hook uses, from a client.
                    // Returns what the client decided, not just that it
                    // offered.
                    result = new {
                        offered = Server.ClientErrors.Submit(
                            (string)args["condition"] ?? "",
                            (string)args["stack"] ?? ""),
                        state = Server.ClientErrors.ClientState(),
                    };
                    return true;

                case "error_state":
                    result = Server.ClientErrors.ClientState();
                    return true;

                case "error_reset":
                    // The client is reset first and the overrides are set after it; a missing
                    // "max" or "burst" sets its override to 0.
                    Server.ClientErrors.ResetClient();
                    Server.ClientErrors.MaxPerSessionOverride = (int?)args["max"] ?? 0;
                    Server.ClientErrors.BurstOverride = (int?)args["burst"] ?? 0;
                    result = Server.ClientErrors.ClientState();
                    return true;

                case "error_consent":
                    // Flip or read the consent switch.
                    if (args["on"] != null)
                        Server.ClientErrors.SetSend((bool)args["on"]);
                    // The send setting changes only when "on" is present, but it is always read
                    // back, so a call without it just reports the current value.
                    result = new { send = Server.ClientErrors.ConsentGiven() };
                    return true;

                case "error_scrub":
                    // Missing text is scrubbed as an empty string, and the scrubbed result is
                    // returned under text.
                    result = new { text = Server.ClientErrors.Scrub(
                        (string)args["text"] ?? "") };
                    return true;
            }
            // Unrecognised commands leave result null and report false.
            return false;
        }

        // A real, named frame that carries the location — never an
        // anonymous lambda, whose name is the compiler's.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void ThrowTestError(string msg) => throw new InvalidOperationException(msg);
    }
}
