/*
 * Test-automation handlers for the quick-stack button, tooltip sorting, action bar slots, the
 * training dummy and its damage meter, the buyback vendor, the effect filter and station timer
 * text. Two switch methods each take a command string and its JSON arguments. They return true
 * with an anonymous result object when they own the command, and false with a null result
 * otherwise, so a caller can try each handler in turn. Keys read with nullable casts are optional
 * and fall back to the value after ??. Bad input ends a command with an ArgumentException or
 * InvalidOperationException, sometimes after part of its work has already been done.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Owns the quick-stack commands; any other command string reaches default and returns
        /// false.
        /// </summary>
        private static bool TryHandleQuickStack(string cmd, JObject args, out object result)
        {
            // An out parameter must be assigned on every path, so the null is set first and kept
            // for unknown commands.
            result = null;
            switch (cmd)
            {
                case "quickstack":
                    string why;
                    // Start fills why through its out parameter, so the result carries both the
                    // success flag and the reason.
                    result = new { ok = ValheimMMO.InventoryExt.QuickStack.Start(out why), why };
                    return true;

                case "tooltip_order":
                {
                    // The tooltip is raised before its Canvas is read, so overrideSorting and
                    // sortingOrder describe the state after the raise.
                    bool raised = ValheimMMO.UI.ScreenGuard.RaiseTooltip();
                    var tt = ValheimMMO.UI.ScreenGuard.TooltipObject();
                    Canvas c = tt == null ? null : tt.GetComponent<Canvas>();
                    RectTransform bar = ValheimMMO.UI.BagLayout.CraftButton, qs = ValheimMMO.InventoryExt.QuickStack.Button;
                    // Gives -1 when a transform is missing, otherwise the sortingOrder of the root
                    // canvas above it, so the tooltip's own order can be set against the craft
                    // button's and the quick-stack button's.
                    Func<RectTransform, int> order = rt => rt == null ? -1
                        : rt.GetComponentInParent<Canvas>().rootCanvas.sortingOrder;
                    // overrideSorting is false and sortingOrder is -1 when there is no tooltip
                    // object or it has no Canvas.
                    result = new {
                        raised,
                        overrideSorting = c != null && c.overrideSorting,
                        sortingOrder = c != null ? c.sortingOrder : -1,
                        recomputed = order(bar),
                        quickStackOrder = order(qs),
                        barFound = bar != null,
                        qsFound = qs != null,
                    };
                    return true;
                }

                case "quickstack_state":
                    result = ValheimMMO.InventoryExt.QuickStack.State(Me);
                    return true;

                case "quickstack_slot":
                {
                    // Places a stack of the named prefab at grid cell x,y of the inventory of Me,
                    // then reports the quick-stack state.
                    var inv = Me.GetInventory();
                    var prefab = (string)args["prefab"];
                    int x = (int)args["x"], y = (int)args["y"];
                    // The target cell must be empty; the throw happens before anything is changed.
                    if (inv.GetItemAt(x, y) != null)
                        throw new ArgumentException($"slot {x},{y} is taken");
                    // Takes the first item whose drop prefab name matches; items without a drop
                    // prefab are skipped.
                    var src = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                        && i.m_dropPrefab.name == prefab)
                        ?? throw new ArgumentException($"no {prefab} in the bags");
                    // count takes a part of a stack, the way a right-click split does.
                    int n = Math.Min(src.m_stack, (int?)args["count"] ?? src.m_stack);
                    // Example: a stack of 20 with count 5 gives n = 5, so a 5-item copy goes to
                    // x,y and 15 stay behind; count 30 or no count gives n = 20, and the whole
                    // stack just moves.
                    if (n >= src.m_stack)
                    {
                        // whole stack: just set the fields rather than cloning.
                        src.m_gridPos = new Vector2i(x, y);
                    }
                    else
                    {
                        // The copy gets n and the new cell, and the source loses the same n, so
                        // the total of that item is unchanged.
                        var part = src.Clone();
                        part.m_stack = n;
                        part.m_gridPos = new Vector2i(x, y);
                        src.m_stack -= n;
                        inv.GetAllItems().Add(part);
                    }
                    // QsInventoryChanged is invoked on inv with two false arguments only after
                    // both edits, so the state read next already includes the move.
                    QsInventoryChanged.Invoke(inv, new object[] { false, false });
                    result = ValheimMMO.InventoryExt.QuickStack.State(Me);
                    return true;
                }

                case "quickstack_bar":
                {
                    // Reads the slot's raw string, overwrites it only when raw is given, then
                    // reads it again; without raw, before and after are two reads of the same
                    // value.
                    int slot = (int)args["slot"];
                    string before = ValheimMMO.WowHud.ActionBar.SlotRaw(Me, slot);
                    if (args["raw"] != null)
                        ValheimMMO.WowHud.ActionBar.SetSlotRaw(Me, slot, (string)args["raw"]);
                    result = new { before, after = ValheimMMO.WowHud.ActionBar.SlotRaw(Me, slot) };
                    return true;
                }

                case "quickstack_foreign":
                {
                    // Spawns a prefab on the server as if another player had built it, with
                    // creator and owner set to the stranger values.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new InvalidOperationException("server only");
                    var prefab = ZNetScene.instance.GetPrefab((string)args["prefab"]);
                    if (prefab == null)
                        throw new ArgumentException($"no prefab '{args["prefab"]}'");
                    // The caller gives only x and z; y is taken from the ground height there.
                    var at = new Vector3((float)args["x"], 0, (float)args["z"]);
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    var nview = go.GetComponent<ZNetView>();
                    var zdo = nview.GetZDO();
                    // SetCreator runs only when the object has a Piece, but the creator name and
                    // mmo_owner are written to the ZDO in every case.
                    go.GetComponent<Piece>()?.SetCreator(StrangerId, Splatform.PlatformUserID.None);
                    zdo.Set(ZDOVars.s_creatorName, "Stranger");
                    zdo.Set("mmo_owner", "Stranger");
                    var area = go.GetComponent<PrivateArea>();
                    // A ward is enabled when the object has a PrivateArea and ward is absent or
                    // true; only an explicit false leaves it off.
                    if (area != null && (bool?)args["ward"] != false)
                        zdo.Set(ZDOVars.s_enabled, true);
                    var container = go.GetComponentInChildren<Container>();
                    // items maps prefab names to counts; an unknown name throws partway through,
                    // after the object is spawned and earlier items are added.
                    if (container != null && args["items"] is JObject items)
                        foreach (var kv in items)
                            container.GetInventory().AddItem(ZNetScene.instance.GetPrefab(kv.Key)
                                ?? throw new ArgumentException($"no item '{kv.Key}'"), (int)kv.Value);
                    // radius is 0 and privacy and items are null when the object has no
                    // PrivateArea or Container.
                    result = new {
                        uid   = zdo.m_uid.ToString(),
                        pos   = new[] { Mathf.Round(at.x), Mathf.Round(at.y), Mathf.Round(at.z) },
                        radius = area != null ? area.m_radius : 0f,
                        privacy = container != null ? container.m_privacy.ToString() : null,
                        items = container != null
                            ? container.GetInventory().GetAllItems()
                                .Select(i => new { prefab = i.m_dropPrefab?.name, stack = i.m_stack })
                                .ToArray() : null,
                    };
                    return true;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Owns the quick-UI commands: camps, the training dummy and meter, buyback, effect
        /// filtering and station text.
        /// </summary>
        private static bool TryHandleQuickUi(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "qui_camp":
                {
                    // Nearest camp to the local player. Read-only: the data,
                    // not a TP. null when none are loaded.
                    var me = Player.m_localPlayer != null
                        ? Player.m_localPlayer.transform.position : Vector3.zero;
                    // Looks up to 100000 units away and falls back to the first camp in All; the
                    // result is null only when both yield nothing.
                    var c = World.Camps.NearestCamp(me, 100000f) ?? World.Camps.All.FirstOrDefault();
                    result = c == null ? null : new { id = c.Id, x = c.Position.x, y = c.Position.y,
                        z = c.Position.z };
                    return true;
                }

                case "qui_dummy_find":
                {
                    // The training dummy inside 30 m. spawn builds one 3 m in
                    // front when none is near.
                    var me = Me;
                    // Only a dummy within 30 m counts.
                    var d  = QuickUi.TrainingClient.Nearest(me.transform.position, 30f);
                    // A dummy is spawned only when none was found and spawn is true; LookRotation
                    // of the reversed forward vector turns it to face the player.
                    if (d == null && (bool?)args["spawn"] == true)
                    {
                        var at = me.transform.position + me.transform.forward * 3f;
                        var go = World.LocalPrefab.Spawn("piece_TrainingDummy", at, Quaternion.LookRotation(-me.transform.forward));
                        // If the spawn fails or the object has no TrainingDummyTarget, d stays
                        // null and so does the result.
                        d      = go != null ? go.GetComponent<QuickUi.TrainingDummyTarget>() : null;
                    }
                    result = d == null ? null : new {
                        x = d.transform.position.x, y = d.transform.position.y, z = d.transform.position.z,
                        dist = Vector3.Distance(d.transform.position, me.transform.position),
                        dummies = QuickUi.TrainingClient.Dummies.Count,
                        inCamp = World.Camps.IsInCamp(d.transform.position),
                    };
                    return true;
                }

                case "qui_dummy_hit":
                {
                    // Drives the dummy's IDestructible directly, attacker set,
                    // and reports what landed.
                    var me = Me;
                    var d  = QuickUi.TrainingClient.Nearest(me.transform.position, 30f)
                        ?? throw new InvalidOperationException("no dummy within 30 m");
                    // The hit point is one unit above the dummy's origin, and only slash damage is
                    // set, 100 when amount is absent.
                    var hd = new HitData { m_point = d.transform.position + Vector3.up };
                    hd.m_damage.m_slash = (float?)args["amount"] ?? 100f;
                    hd.SetAttacker(me);
                    // raw (on unless set false) is passed to Combat.RawDamage
                    // for the duration of the hit.
                    var raw = (bool?)args["raw"] != false;
                    Classes.Combat.RawDamage = raw;
                    // finally sets the flag back to false even when Damage throws, so later hits
                    // are not raw; it restores false, not the value before.
                    try   { d.Damage(hd); }
                    finally { Classes.Combat.RawDamage = false; }
                    // LastSent, xp and level are all read after the hit, so they show its effect.
                    result = new {
                        landed = QuickUi.TrainingClient.LastSent,
                        xp     = ValheimMMO.Core.ProgressionData.Get(me).Xp,
                        level  = ValheimMMO.Core.ProgressionData.Get(me).Level,
                    };
                    return true;
                }

                case "qui_dummy_send":
                {
                    // Hand a damage feed a set number directly.
                    QuickUi.TrainingClient.SendRaw(
                        new Vector3((float)args["x"], (float)args["y"], (float)args["z"]),
                        (float)args["amount"], (int?)args["kind"] ?? 0);
                    result = true;
                    return true;
                }

                case "qui_dummy_heal":
                    // The heal amount is 50 when none is given.
                    Classes.Combat.NoteHeal(Me, (float?)args["amount"] ?? 50f);
                    result = true;
                    return true;

                case "qui_dummy_reset":
                    QuickUi.TrainingClient.Reset();
                    result = true;
                    return true;

                case "qui_dummy_state":
                {
                    var me = Me;
                    // A snapshot of the meter fields, progression and skills; each skill is keyed
                    // by its enum name, with its accumulator rounded to four decimals.
                    result = new {
                        dummyTotal  = QuickUi.TrainingClient.Total,
                        dummyLength = QuickUi.TrainingClient.Length,
                        dummyDps     = QuickUi.TrainingClient.Dps,
                        dummyHits    = QuickUi.TrainingClient.Hits,
                        dummyHealed  = QuickUi.TrainingClient.Heal,
                        healLength   = QuickUi.TrainingClient.HealLength,
                        dummyHps     = QuickUi.TrainingClient.Hps,
                        refused      = QuickUi.TrainingClient.Refused,
                        dummyStates  = QuickUi.TrainingClient.States,
                        hudShowing   = QuickUi.TrainingClient.Showing,
                        hudText      = QuickUi.TrainingClient.ReadoutText,
                        xp           = ValheimMMO.Core.ProgressionData.Get(me).Xp,
                        level        = ValheimMMO.Core.ProgressionData.Get(me).Level,
                        skills       = me.GetSkills().GetSkillList()
                                        .ToDictionary(s => s.m_info.m_skill.ToString(),
                                                      s => System.Math.Round(s.m_accumulator, 4)),
                    };
                    return true;
                }

                case "qui_meter_server":
                {
                    result = QuickUi.TrainingServer.Describe();
                    return true;
                }

                case "qui_meter_math":
                {
                    // Drive a meter directly: hits are [t, amount].
                    var m = new QuickUi.TrainingMeter();
                    foreach (var h in (JArray)args["hits"])
                        m.AddDamage((float)h[0], (float)h[1]);
                    if (args["at"] != null) m.Expire((float)args["at"]);
                    result = m.Describe();
                    return true;
                }

                case "qui_bb_sell":
                {
                    // Sells the first matching prefab through the vendor path.
                    var me = Me;
                    var prefab = (string)args["prefab"];
                    // Only the first matching item in the inventory is sold.
                    var item = me.GetInventory().GetAllItems()
                        .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                        ?? throw new ArgumentException("no " + prefab + " in the bags");
                    // Key and price are taken before Sell, so they describe the item as it was
                    // before the sale.
                    var key = ValheimMMO.Bank.BankItem.From(item).KindKey();
                    var price = ValheimMMO.Loot.LootRoller.SellPrice(item);
                    bool ok = QuickUi.BuybackClient.Sell(me, item);
                    // Gold is read after Sell, so it includes any payment.
                    result = new { ok, price, key, gold = ValheimMMO.Currency.Gold.Get(me) };
                    return true;
                }

                case "qui_bb_list":
                {
                    // RequestList is called only when refresh is true; the fields below are read
                    // right after that call.
                    if ((bool?)args["refresh"] == true) QuickUi.BuybackClient.RequestList();
                    result = new {
                        lists   = QuickUi.BuybackClient.Lists,
                        pending = QuickUi.BuybackClient.PendingId,
                        log     = QuickUi.BuybackClient.Log.ToArray(),
                        items   = QuickUi.BuybackClient.List
                                    .Select(e => new { id = e.Id, prefab = e.Item.Prefab,
                                                       price = e.Price, key = e.Item.KindKey() })
                                    .ToArray(),
                    };
                    return true;
                }

                case "qui_bb_buy":
                {
                    // Drive the same path the button uses.
                    int id = (int)args["id"];
                    // The id must be in the client's current List; the price sent is the listed
                    // one unless price is given.
                    var e = QuickUi.BuybackClient.List.FirstOrDefault(x => x.Id == id)
                        ?? throw new ArgumentException($"#{id} not listed");
                    // Buy's return string is passed back unchanged as why.
                    string why = QuickUi.BuybackClient.Buy(Me, e, (long?)args["price"] ?? e.Price);
                    result = new { why };
                    return true;
                }

                case "qui_bb_report":
                {
                    // Report an item this client owns, with a caller-chosen price.
                    var item = Me.GetInventory().GetAllItems().FirstOrDefault(
                                    i => i.m_dropPrefab != null && i.m_dropPrefab.name == (string)args["prefab"])
                            ?? throw new ArgumentException("not in the bags");
                    // The entry pairs a BankItem built from the first matching item with a price
                    // that is required here.
                    QuickUi.BuybackClient.Report(new QuickUi.BuybackEntry {
                        Item = ValheimMMO.Bank.BankItem.From(item), Price = (long)args["price"] });
                    result = true;
                    return true;
                }

                case "qui_bb_keys":
                {
                    // Every key the bags hold of a prefab - lets a run pick a
                    // key that is NOT the first one in the list.
                    result = Me.GetInventory().GetAllItems()
                        .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == (string)args["prefab"])
                        .Select(i => ValheimMMO.Bank.BankItem.From(i).KindKey())
                        .ToArray();
                    return true;
                }

                case "qui_bb_server":
                {
                    result = QuickUi.BuybackServer.Describe();
                    return true;
                }

                case "qui_fx_set":
                {
                    // on is required; Toggle runs only when the state differs, so repeating the
                    // command changes nothing.
                    bool on = (bool)args["on"];
                    if (QuickUi.OtherFx.On != on) QuickUi.OtherFx.Toggle();
                    result = new { on = QuickUi.OtherFx.On };
                    return true;
                }

                case "qui_fx_sim":
                {
                    // Instantiate a named effect prefab with ZNetView init
                    // disabled and run it through the classifier with a chosen
                    // owner.
                    string name = (string)args["prefab"];
                    var prefab = ZNetScene.instance.GetPrefab(name)
                        ?? throw new ArgumentException("no prefab " + name);
                    string who = (string)args["owner"] ?? "other";
                    // "me" maps to the local UID and "server" to the server peer's UID, or 0
                    // without a peer; any other owner string gets the fixed literal.
                    long owner =
                        who == "me"     ? ZNet.GetUID() :
                        who == "server" ? ZNet.instance.GetServerPeer()?.m_uid ?? 0 :
                        987654321L;
                    // The old flag is saved, forced on for the Instantiate, and restored in
                    // finally even if Instantiate throws, so later spawns initialise normally.
                    var prev = ZNetView.m_forceDisableInit;
                    ZNetView.m_forceDisableInit = true;
                    GameObject fx;
                    try   { fx = UnityEngine.Object.Instantiate(prefab,
                                    Me.transform.position + Me.transform.forward * 3f,
                                    Quaternion.identity); }
                    finally { ZNetView.m_forceDisableInit = prev; }
                    // Unity names clones with a "(Clone)" suffix, so the prefab name is put back
                    // before the classifier sees it.
                    fx.name = name;
                    // Apply's verdict and ShowsNothing's check are taken on the same instance,
                    // which is destroyed half a second later.
                    bool shown   = QuickUi.OtherFx.Apply(fx, owner);
                    bool hideOk  = QuickUi.OtherFx.ShowsNothing(fx);
                    UnityEngine.Object.Destroy(fx, 0.5f);
                    result = new { shown, hideOk, on = QuickUi.OtherFx.On,
                                   hidden = QuickUi.OtherFx.Hidden };
                    return true;
                }

                case "qui_fx_telegraph":
                {
                    // A bare telegraph instance run through the classifier.
                    var fx = new GameObject("ValheimMMO_Telegraph");
                    fx.AddComponent<TimedDestruction>();
                    fx.AddComponent<ParticleSystem>();
                    long NoZdo() => 987654321L;     // lint:allow-literal
                    // The local function's literal is passed as the owner.
                    bool shown = QuickUi.OtherFx.Apply(fx, NoZdo());
                    UnityEngine.Object.Destroy(fx, 0.5f);
                    result = new { shown, on = QuickUi.OtherFx.On };
                    return true;
                }

                case "qui_station_text":
                {
                    // Each timer input has a default; seconds feeds only Duration.
                    int queued = (int?)args["queued"] ?? 0;
                    float sec = (float?)args["sec"] ?? 30f, bake = (float?)args["bake"] ?? 0f,
                        fuel = (float?)args["fuel"] ?? 10f;
                    int fuelPer = (int?)args["fuelPer"] ?? 1, maxFuel = (int?)args["maxFuel"] ?? 20;
                    result = new {
                        smelter = QuickUi.StationTimers.SmelterLine(queued, sec, bake, fuel, fuelPer, maxFuel),
                        time    = QuickUi.StationTimers.Duration((float?)args["seconds"] ?? 0f),
                        window  = ValheimMMO.QuickUi.QuickUiMod.WindText(),
                    };
                    return true;
                }

                case "qui_station_hover":
                {
                    // The nearest station of a prefab within 20 m: its vanilla
                    // hover text next to this mod's timer text, optionally after
                    // queueing ore into a smelter.
                    var me = Me;
                    string prefab = (string)args["prefab"];
                    GameObject go = null;
                    // Starting best at 20 limits the search to 20 m, and the strict less-than
                    // keeps the first one found among equal distances.
                    float best = 20f;
                    foreach (var z in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                    {
                        // Destroyed or invalid views and other prefabs are skipped.
                        if (z == null || !z.IsValid() || Utils.GetPrefabName(z.gameObject) != prefab) continue;
                        float d = Vector3.Distance(z.transform.position, me.transform.position);
                        if (d < best) { go = z.gameObject; best = d; }
                    }
                    if (go == null) throw new InvalidOperationException("no " + prefab + " within 20 m");
                    var smelter = go.GetComponent<Smelter>();
                    var fermenter = go.GetComponent<Fermenter>();
                    var cooking = go.GetComponent<CookingStation>();
                    if (smelter != null && args["queue"] != null)
                    {
                        // Ownership is claimed first, then the Smelter method QueueOre is looked
                        // up by name and called count times, once when count is absent, with the
                        // ore name and false.
                        go.GetComponent<ZNetView>().ClaimOwnership();
                        var queueOre = HarmonyLib.AccessTools.Method(typeof(Smelter), "QueueOre");
                        for (int i = 0; i < ((int?)args["count"] ?? 1); i++)
                            queueOre.Invoke(smelter, new object[] { (string)args["queue"], false });
                    }
                    // A smelter without an add-ore switch falls through to the fermenter and
                    // cooking checks, so plain can be null even when a smelter is present.
                    string plain = smelter != null && smelter.m_addOreSwitch != null
                        ? smelter.m_addOreSwitch.GetHoverText()
                        : fermenter != null ? fermenter.GetHoverText()
                        : cooking != null ? cooking.GetHoverText() : null;
                    // The timer text comes from the first component found among smelter, fermenter
                    // and cooking station, in that order.
                    string timed = smelter != null ? QuickUi.StationTimers.SmelterText(smelter)
                        : fermenter != null ? QuickUi.StationTimers.FermenterText(fermenter)
                        : cooking != null ? QuickUi.StationTimers.CookingText(cooking) : null;
                    result = new { plain, timed };
                    return true;
                }

                default:
                    // An unknown command returns false and leaves result null.
                    return false;
            }
        }
    }
}
