/*
 * Test commands that put the logged-in character into a state and report the outcome as objects
 * that serialise to JSON. PieceState reports the worn armour pieces, the synced piece string, and
 * how far the body mesh was cut. The three TryHandle methods and TryHandlePlaytestGuide each set
 * result to null, return false for a command name they do not know so the caller can try another
 * handler, and otherwise fill result and return true unless a cast or a guard throws. The calendar
 * and trade commands call the matching client classes directly. The playtest commands go through
 * PlaytestRun, which passes GuidedPlaytest.Run the same word arrays a chat command would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;
using ValheimMMO.UI;
using ValheimMMO.Classes;
using ValheimMMO.Cosmetics;
using ValheimMMO.Loot;
using ValheimMMO.Currency;
using ValheimMMO.Events;
using ValheimMMO.Playtest;
using ValheimMMO.Social;
using ValheimMMO.Server;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// In-process test commands. These put the logged-in character into a state and check the
    /// OUTCOME — did the class get set, did the transfer happen, is the shroud worn. Screen-driven
    /// clicks cannot do that, so functional testing was never automated; this is the other half.
    /// </summary>
    public static partial class TestCommands
    {
        /// <summary>
        /// The armour-body split owns the visual REBUILD. A test that cannot see when it
        /// re-ran leaves the test machine the only judge.
        /// </summary>
        static object PieceState()
        {
            Player me = Me;
            VisEquipment ve = me.GetComponent<VisEquipment>();
            // When no rig is found the loop is skipped, removedVerts stays 0 and the whole rig
            // block of the result becomes null.
            PieceVisuals.PieceRig rig = PieceVisuals.RigOf(ve);
            int removedVerts = 0;
            List<string> detail = new List<string>();
            if (rig != null)
                foreach (KeyValuePair<SkinnedMeshRenderer, Mesh> kv in rig.Original)
                {
                    // Skips entries whose renderer, stored original mesh or current shared mesh is
                    // gone, since any of them would make the triangle count below throw.
                    if (kv.Key == null || kv.Value == null || kv.Key.sharedMesh == null) continue;
                    int before = 0, after = 0;
                    // Counts triangles as index count divided by three, summed over every submesh.
                    // An original with 3000 indices and a current mesh with 2400 gives 1000 - 800
                    // = 200 added to removedVerts.
                    for (int s = 0; s < kv.Value.subMeshCount; s++) before += (int)kv.Value.GetIndexCount(s) / 3;
                    for (int s = 0; s < kv.Key.sharedMesh.subMeshCount; s++) after += (int)kv.Key.sharedMesh.GetIndexCount(s) / 3;
                    // The difference is not clamped, so a current mesh with more triangles than
                    // the original lowers the total.
                    removedVerts += before - after;
                    // Each entry reads like "Body:200", naming the renderer so a cut can be traced
                    // to one mesh.
                    detail.Add(kv.Key.name + ":" + (before - after));
                }
            ZNetView nv = me.GetComponent<ZNetView>();
            object shoulders = PieceRow(ArmorPieces.Worn(me, PieceSlot.Shoulders));
            object feet = PieceRow(ArmorPieces.Worn(me, PieceSlot.Feet));
            object hands = PieceRow(ArmorPieces.Worn(me, PieceSlot.Hands));
            object wrists = PieceRow(ArmorPieces.Worn(me, PieceSlot.Wrists));
            // Null when nothing is in the back slot or the item has no drop prefab, thanks to the
            // null-conditional chain.
            string back = CharacterMenu.ItemIn(me, GearSlot.Back)?.m_dropPrefab?.name;
            float armor = ArmorPieces.TotalArmor(me);
            float body = me.GetBodyArmor();
            string cls = ClassRegistry.Of(me)?.Id;
            string ps = ArmorPieces.Published(me);
            // Null when there is no valid net view. Otherwise it is the networked "MMO_Pieces"
            // string, defaulting to empty, so a test can compare it with published to see whether
            // the local piece list reached the shared object.
            string synced = nv != null && nv.IsValid() ? nv.GetZDO().GetString("MMO_Pieces", "") : null;
            // Built only when a rig exists. Every per-part list filters out destroyed entries
            // first, but the two "Rendering" flags use All over the raw lists, so any missing part
            // makes them false.
            var rigState = rig == null ? null : new
            {
                applied = rig.Applied,
                rigid = rig.Rigid.Count,
                boots = rig.Boots.Count,
                // Which piece families currently void the wearer's own boot meshes, and how many
                // body triangles are genuinely cut away.
                cutsFeet = rig.CutsFeet,
                cutsHands = rig.CutsHands,
                removedVerts, detail = detail.ToArray(),
                note = rig.Note,
                rigRigid = rig.Rigid.Where(g => g != null).Select<GameObject, object>(RigidRow).ToArray(),
                rigPartsEnabled = rig.Rigid.Where(g => g != null).Select(g => g.GetComponent<Renderer>())
                    .Concat(rig.Boots.Where(b => b != null).Select(b => (Renderer)b))
                    .Where(r => r != null).Select<Renderer, object>(PartRow).ToArray(),
                rigPartsRendering = rig.Rigid
                    .All(g => g != null && g.GetComponent<Renderer>() != null && g.GetComponent<Renderer>().enabled),
                bootPartsRendering = rig.Boots
                    .All(b => b != null && b.enabled && b.sharedMesh != null && b.sharedMaterial != null),
                rigBootBones = rig.Boots.Where(b => b != null).Select(b => b.bones.Length).ToArray(),
                rigBoots = rig.Boots.Where(b => b != null).Select(b => new
                {
                    part = b.name,
                    bounds = b.bounds.size.ToString("F2"),
                    mesh = b.sharedMesh != null ? Vector3.Scale(b.sharedMesh.bounds.size, b.transform.lossyScale).magnitude : -1f,
                    liveFoot = (b.bones.Where(t => t != null && (t.name.EndsWith("Foot") || t.name.EndsWith("Hand") || t.name.EndsWith("ForeArm"))).Select(t => Vector3.Distance(b.bounds.center, t.position)).DefaultIfEmpty(-1f).Min()),
                }).ToArray(),
                cutVertices = ValheimMMO.Cosmetics.PieceVisuals.ArmorRenderers(ve, true).Sum(r => Math.Max(0, ValheimMMO.Cosmetics.PieceVisuals.UsedCutVertices(r, 1))),
                bodyCutVertices = ValheimMMO.Cosmetics.PieceVisuals.ArmorRenderers(ve, false).Sum(r => Math.Max(0, ValheimMMO.Cosmetics.PieceVisuals.UsedCutVertices(r, 2))),
                playerCutVertices = ValheimMMO.Cosmetics.PieceVisuals.UsedCutVertices(ve.m_bodyModel, 1), playerBodyCutVertices = ValheimMMO.Cosmetics.PieceVisuals.UsedCutVertices(ve.m_bodyModel, 2),
            };
            // className is used as the key because class is a reserved word in C#.
            return new { shoulders, feet, hands, wrists, back, armor, body, className = cls, published = ps, synced, rig = rigState };
        }

        /// <summary>
        /// The player events calendar.
        /// </summary>
        static bool TryHandlePlayerEvents(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "pe_check":
                {
                    // failed counts only lines that begin with "FAIL", compared ordinally and
                    // case-sensitively.
                    var lines = PlayerEvents.SelfTest();
                    result = new { lines = lines.ToArray(), failed = lines.Count(l => l.StartsWith("FAIL", StringComparison.Ordinal)) };
                    return true;
                }
                case "pe_server_set":
                    result = PlayerEvents.TestSet(args);
                    return true;
                case "pe_server":
                    // A missing limit falls back to 100 rows.
                    result = PlayerEvents.ListForAdmin(true, (int?)args["limit"] ?? 100);
                    return true;
                case "pe_state":
                    result = new
                    {
                        on = PlayerEvents.On,
                        serverOn = PlayerEventsClient.ServerOn,
                        canBook = PlayerEventsClient.CanBook,
                        guild = PlayerEventsClient.Guild,
                        camps = PlayerEventsClient.Camps.Select(c => c.Id).ToArray(),
                        version = PlayerEventsClient.Version,
                        events = PlayerEventsClient.Events.Select(e => new
                        {
                            id = e.Id, title = e.Title, guild = e.Guild, kind = e.Kind, camp = e.Camp,
                            start = e.Start, end = e.End, interested = e.Interested, mine = e.Mine,
                            canCancel = e.CanCancel,
                        }).ToArray(),
                        log = PlayerEventsClient.Log.ToArray(),
                    };
                    return true;
                case "pe_ask":
                    PlayerEventsClient.Refresh(true);
                    result = new { asked = true };
                    return true;
                case "pe_book":
                    // startIn is in minutes and is converted to seconds on top of NowUnix. The
                    // default of 120 puts the start 7200 seconds from now. kind defaults to
                    // "Other", hours to 1, and the text fields to empty strings.
                    PlayerEventsClient.Book(
                        (string)args["kind"] ?? "Other", (string)args["title"] ?? "", (string)args["text"] ?? "",
                        (string)args["camp"] ?? "", PlayerEvents.NowUnix + ((long?)args["startIn"] ?? 120L) * 60L,
                        (int?)args["hours"] ?? 1);
                    result = new { sent = true };
                    return true;
                case "pe_interest":
                    // The explicit int cast throws when id is missing, so these id-based commands
                    // fail instead of acting on a default id. on defaults to true.
                    PlayerEventsClient.SetInterested((int)args["id"], (bool?)args["on"] ?? true);
                    result = new { sent = true };
                    return true;
                case "pe_cancel":
                    PlayerEventsClient.Cancel((int)args["id"]);
                    result = new { sent = true };
                    return true;
                case "pe_report":
                    PlayerEventsClient.Report((int)args["id"]);
                    result = new { sent = true };
                    return true;
                case "pe_panel":
                {
                    // Which day the OPEN panel is showing and whether the booking box is up — the
                    // handle a test reads the panel through.
                    string day = (string)args["day"];
                    // The order matters: the panel is opened and built, the requested day is
                    // clicked, then the booking box is set, and only then is Describe read, so the
                    // description reflects all the steps just taken.
                    CalendarPanel.Open();
                    CalendarPanel.BuildNow();
                    // Only an exact yyyy-MM-dd date, read with the invariant culture, is clicked.
                    // Anything else is ignored silently and the panel keeps its current day.
                    if (!string.IsNullOrEmpty(day) && DateTime.TryParseExact(day, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
                        CalendarPanel.Click(d);
                    // on defaults to true, while title and time are passed as given and may be
                    // null.
                    CalendarPanel.TestBooking((bool?)args["on"] ?? true, (string)args["title"], (string)args["time"]);
                    result = CalendarPanel.Describe();
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Player trading.
        /// </summary>
        static bool TryHandlePlayerTrade(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "trade_request":
                    // Whatever string Ask returns is reported unchanged under error.
                    result = new { error = TradeClient.Ask((string)args["name"]) };
                    return true;
                case "trade_accept_request":
                    TradeClient.Answer((bool?)args["accept"] ?? true, (string)args["reason"]);
                    result = new { sent = true };
                    return true;
                case "trade_offer":
                    // Replace semantics, like the panel: offer emptied, then stack the given names in.
                    while (TradeClient.Offered.Count > 0) TradeClient.Remove(0);
                    {
                        // This runs after the loop above has removed every existing entry from
                        // index 0, so the result is a replacement, not an addition. Each name is
                        // looked up with FindTradable and offered with an amount of int.MaxValue.
                        // Null results are dropped from priced, so count can differ from the names
                        // sent, and a missing items array just clears the offer.
                        var offer = (from t in (args["items"] as JArray ?? new JArray()) select TradeClient.Offer(FindTradable((string)t), int.MaxValue)).Where(e => e != null).ToArray();
                        // Gold is changed only when given, so an offer without gold keeps the
                        // previous OfferGold.
                        if (args["gold"] != null) TradeClient.SetGold((long)args["gold"]);
                        result = new { priced = offer, count = TradeClient.Offered.Count, gold = TradeClient.OfferGold };
                    }
                    return true;
                case "trade_set_copper":
                    TradeClient.SetGold((long)args["amount"]);
                    result = new { gold = TradeClient.OfferGold };
                    return true;
                case "trade_accept":
                    // Only an explicit false takes the withdraw path, reporting a null error and
                    // calling Unaccept. A missing or true accept calls Accept and reports its
                    // result.
                    result = (bool?)args["accept"] == false ? (object)new { error = (string)null } : new { error = TradeClient.Accept() };
                    if ((bool?)args["accept"] == false) TradeClient.Unaccept();
                    return true;
                case "trade_cancel":
                    // A missing reason is sent as "test".
                    TradeClient.Cancel((string)args["reason"] ?? "test");
                    result = new { sent = true };
                    return true;
                case "trade_state":
                {
                    // With no view, every view-derived field (phase, partner, rev, mySeq, mine,
                    // theirs) comes out null, while the client-level fields are still read.
                    TradeView v = TradeClient.View;
                    result = new {
                        active = TradeClient.Active, phase = v?.Phase, partner = v?.Partner, rev = v?.Rev, mySeq = v?.MySeq,
                        settled = TradeClient.Settled, lockLeft = TradeClient.LockLeft,
                        mine = v?.Mine, theirs = v?.Theirs,
                        offered = TradeClient.Offered.Select(e => new { prefab = e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : null, amount = e.Amount }).ToArray(),
                        gold = ValheimMMO.Currency.Gold.Get(Me), offerGold = TradeClient.OfferGold,
                        panel = TradePanel.IsOpen, reason = TradeClient.LastReason, done = TradeClient.LastDone,
                        version = TradeClient.Version, escrow = EscrowClient.OpenCount,
                        log = Tail(TradeClient.Log, args),
                    };
                    return true;
                }
                case "trade_client":
                    // Pausing the commit step on the client lets a test inject a window in which the
                    // first commit has gone out but the world has not changed yet.
                    if (args["pauseCommit"] != null)
                        TradeClient.TestPauseCommit = Time.time + (float)args["pauseCommit"];
                    result = new { paused = Time.time < TradeClient.TestPauseCommit };
                    return true;
                case "trade_raw":
                {
                    // Sends a trade request straight over the routed RPC, skipping TradeClient, so
                    // a test can send any op. It throws when there is no RPC instance or no op,
                    // and a missing args object is sent as "{}".
                    if (ZRoutedRpc.instance == null) throw new InvalidOperationException("not connected");
                    ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_TradeReq",
                        (string)args["op"] ?? throw new ArgumentException("op missing"),
                        ((args["args"] ?? new JObject()).ToString()));
                    result = new { sent = (string)args["op"] };
                    return true;
                }
                case "trade_server":
                    // The whole args object is handed to TradeServer.TestState, which builds the
                    // result.
                    result = TradeServer.TestState(args);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs one playtest command. The failure flag is the command's own out value, NOT the
        /// last chat line, so a test can tell a live run from a dead one.
        /// </summary>
        static object PlaytestRun(string[] a)
        {
            var lat = new System.Collections.Generic.List<string>();
            // lat gathers every line Run passes to its callback. A null return text is read as ok,
            // and failed comes from Run's own out value.
            string text = GuidedPlaytest.Run(a, lat.Add, out bool failed);
            return new { ok = text == null, text, failed, lat, state = GuidedPlaytest.StateJson() };
        }

        /// <summary>
        /// Guided playtest control. Deliberately thin over <see cref="GuidedPlaytest"/>'s own
        /// commands so a test drives exactly what a player's chat text drives, and can read it back.
        /// </summary>
        static bool TryHandlePlaytest(string cmd, JObject args, out object result)
        {
            result = null;

            switch (cmd)
            {
                case "playtest_state":
                    result = GuidedPlaytest.StateJson();
                    return true;
                case "playtest_start":
                    // The class defaults to an empty string, and "confirm" is added as a second
                    // word only when confirm is true.
                    result = PlaytestRun(((bool?)args["confirm"] ?? false)
                        ? new[] { (string)args["class"] ?? "", "confirm" }
                        : new[] { (string)args["class"] ?? "" });
                    return true;
                case "playtest_next":   result = PlaytestRun(new[] { "next" });                 return true;
                // A missing stage number is sent as "1".
                case "playtest_stage":  result = PlaytestRun(new[] { "stage", ((int?)args["stage"] ?? 1).ToString() }); return true;
                case "playtest_tick":
                    // "undo" is added as a third word only when undo is true. The step is passed
                    // as given and may be null.
                    result = PlaytestRun(((bool?)args["undo"] ?? false)
                        ? new[] { "tick", (string)args["step"], "undo" }
                        : new[] { "tick", (string)args["step"] });
                    return true;
                case "playtest_note":
                    // The note text is split on single spaces, the way chat splits words. Step
                    // "s1" with text "too dark here" becomes {"note","s1","too","dark","here"},
                    // and missing text adds one empty word.
                    result = PlaytestRun(new[] { "note", (string)args["step"] }.Concat(((string)args["text"] ?? "").Split(' ')).ToArray());
                    return true;
                case "playtest_report": result = PlaytestRun(new[] { "report" }); return true;
                case "playtest_stop":   result = PlaytestRun(new[] { "stop" });   return true;

                // A missing action is sent as "start".
                case "playtest_profs":  result = PlaytestRun(new[] { "profs", (string)args["action"] ?? "start" }); return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// The ON-SCREEN guide window, as distinct from the chat-driven playtest above — seeing the
        /// guide and walking it are different jobs, and a test has to be able to do each of them.
        /// </summary>
        static bool TryHandlePlaytestGuide(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "playtest_guide_state":
                    // Every guide command below performs its action and then returns StateJson, so
                    // the test reads the state after the change in the same call.
                    result = PlaytestGuide.StateJson();
                    return true;
                case "playtest_guide_steps":
                    // Defaults are class "warrior" and level 0.
                    result = PlaytestGuide.StepsJson((string)args["class"] ?? "warrior", (int?)args["level"] ?? 0);
                    return true;
                case "playtest_guide_start":
                    PlaytestGuide.StartForTest();
                    result = PlaytestGuide.StateJson();
                    return true;
                case "playtest_guide_open":
                    // Toggle flips the window, so sending this twice returns it to where it was.
                    PlaytestGuide.Toggle();
                    result = PlaytestGuide.StateJson();
                    return true;
                case "playtest_guide_stop":
                    PlaytestGuide.Stop();
                    result = PlaytestGuide.StateJson();
                    return true;
                case "playtest_guide_next":
                    PlaytestGuide.Next();
                    result = PlaytestGuide.StateJson();
                    return true;
                case "playtest_guide_back":
                    PlaytestGuide.Back();
                    result = PlaytestGuide.StateJson();
                    return true;
                case "playtest_guide_skip":
                    PlaytestGuide.Skip();
                    result = PlaytestGuide.StateJson();
                    return true;
                case "playtest_guide_done":
                    PlaytestGuide.MarkDone();
                    result = PlaytestGuide.StateJson();
                    return true;
                case "playtest_guide_reset":
                    PlaytestGuide.Reset();
                    result = PlaytestGuide.StateJson();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A gear set at a chosen tier and rarity, with a specific weapon and offhand, for a playtest.
        /// </summary>
        public static JObject PlaytestGear(int tier, string rarity, string weapon, string offhand, bool wand = true)
        {
            // Only settings that differ from the defaults are written: wand only when false, and
            // weapon and offhand only when non-null. The GearSet result is then turned into a
            // JObject for the caller.
            JObject args = new JObject();
            if (!wand) args["wand"] = false;
            if (weapon != null) args["weapon"] = weapon;
            if (offhand != null) args["offhand"] = offhand;
            return JObject.FromObject(GearSet(tier, rarity, null, null, false, args));
        }
    }
}
