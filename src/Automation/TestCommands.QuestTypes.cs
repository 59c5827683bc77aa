/*
 * Answers the quest-type automation commands. A switch on the command string either reads quest
 * definitions, routes, areas and live run state into an anonymous object, or moves the local
 * player through teleports, claims, item moves and captures and then reports what happened. Most
 * commands read "id" and "objective" from args, resolve the quest with QuestManager.Get and index
 * its objectives list. Missing quests and bad arguments surface as exceptions. Any command not
 * listed here returns false with result left null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Quests;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        private static bool TryHandleQuestTypes(string cmd, JObject args, out object result)
        {
            // Clearing result first assigns the out parameter on every path, including the default
            // case that returns false.
            result = null;
            switch (cmd)
            {
                // Flattens every quest's objectives together with their index and keeps only those
                // QuestRunClient.Handles. status and progress come out as null and 0 when there is
                // no local player. route and waves are counts that fall back to 0 when the list is
                // null.
                case "qt_quests":
                    result = QuestManager.Db.quests
                        .SelectMany(q => q.objectives.Select((o, i) => new { q, o, i }))
                        .Where(x => QuestRunClient.Handles(x.o))
                        .Select(x => new
                        {
                            quest = x.q.id,
                            npc = x.q.npc,
                            minLevel = x.q.minLevel,
                            obj = x.i,
                            type = x.o.type,
                            label = x.o.label,
                            count = x.o.count,
                            item = x.o.item,
                            capture = x.o.capture,
                            bandits = x.o.bandits,
                            route = x.o.waypoints?.Count ?? 0,
                            waves = x.o.waves?.Count ?? 0,
                            status = Player.m_localPlayer == null ? null
                                : QuestManager.StatusOf(Player.m_localPlayer, x.q).ToString(),
                            progress = Player.m_localPlayer == null ? 0
                                : QuestManager.Progress(Player.m_localPlayer, x.q, x.i)
                        })
                        .ToArray();
                    return true;

                case "qt_route":
                {
                    // The route a quest covers objective `objective` along, with where its giver
                    // stands, so a bot can check where the route is measured from.
                    QuestDef q = QuestManager.Get((string)args["id"])
                        ?? throw new ArgumentException("no such quest");
                    // objective defaults to 0. An index past the end of q.objectives throws from
                    // the indexer before any route is built.
                    int ri = (int?)args["objective"] ?? 0;
                    ObjectiveDef o = q.objectives[ri];

                    // The route, trail or vantage points the objective's type has.
                    QuestRoutes.Route r = o.type == "rescue" ? QuestRoutes.Home(q, ri)
                        : o.type == "escort" || o.type == "defend" || o.type == "deliver"
                            ? QuestRoutes.Path(q, ri) : null;
                    // A rescue objective gets its route from Home, and escort, defend and deliver
                    // get theirs from Path. Every other type gets a null route. Only track and
                    // scout get a point list, from Trail and Vantage respectively.
                    List<Vector3> trail = o.type == "track" ? QuestRoutes.Trail(q, ri)
                        : o.type == "scout" ? QuestRoutes.Vantage(q, ri) : null;
                    QuestAreas.Area area = QuestAreas.Get(q, ri);
                    // The world generator can be absent, and every route point's ground height is
                    // then reported as -1 instead of read.
                    WorldGenerator gen = WorldGenerator.instance;
                    Vector3? giver = QuestRoutes.GiverAt(q);

                    // Each route point reports its distance along the route and its sideways
                    // offset from it through Route.Along and Route.Side, rounded to whole units.
                    // The recipient entry uses a type pattern, so an NPC with no known position
                    // gives null rather than throwing.
                    result = new
                    {
                        quest = q.id,
                        type = o.type,
                        giver = giver.HasValue ? Pt(giver.Value) : null,
                        route = r == null ? null : new
                        {
                            bearing = Math.Round(r.Bearing),
                            length = Math.Round(r.Length),
                            relaxed = r.Relaxed,
                            start = Pt(r.Start),
                            end = Pt(r.End),
                            points = r.Points.Select((p, i) => new
                            {
                                i,
                                along = Math.Round(r.Along(p)),
                                side = Math.Round(r.Side(p)),
                                gy = gen == null ? -1 : Math.Round(gen.GetHeight(p.x, p.z))
                            }).ToArray()
                        },
                        // track: the trail it reads; scout: the vantage points it stops at.
                        trail = trail == null ? null : trail.Select(Pt).ToArray(),
                        area = area == null ? null : new
                        {
                            center = Pt(area.Center),
                            radius = area.Radius,
                            spots = area.Spots.Select(Pt).ToArray(),
                            relaxed = area.Relaxed
                        },
                        // deliver: the recipient's found position.
                        recipient = o.type == "deliver" && !string.IsNullOrEmpty(o.target)
                            ? QuestManager.NpcPosition(QuestManager.Npc(o.target)) is Vector3 p
                                ? Pt(p) : (object)null
                            : null
                    };
                    return true;
                }

                case "qt_goto":
                {
                    // Progress counts where you ARE, so a bot asks to stand somewhere - the same
                    // as a player walking over.
                    QuestDef q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    int idx = (int?)args["objective"] ?? 0;
                    // n picks an index into the point, trail and watch lists, clamped into range.
                    // For "spot" it is not clamped, and a value at or past the count yields no
                    // spot.
                    int n = (int?)args["n"] ?? 0;
                    ObjectiveDef o = q.objectives[idx];
                    // With no "at" argument the player is sent to the quest giver.
                    string at = (string)args["at"] ?? "giver";
                    Vector3? spot;
                    switch (at)
                    {
                        case "giver": spot = QuestRoutes.GiverAt(q); break;
                        // Unlike qt_route, start and end fall back to Path for any non-rescue
                        // type. A null route turns into a null spot through the ?. operator.
                        case "start": spot = (o.type == "rescue" ? QuestRoutes.Home(q, idx)
                            : QuestRoutes.Path(q, idx))?.Start; break;
                        case "end": spot = (o.type == "rescue" ? QuestRoutes.Home(q, idx)
                            : QuestRoutes.Path(q, idx))?.End; break;
                        case "point":
                            var route = o.type == "rescue" ? QuestRoutes.Home(q, idx) : QuestRoutes.Path(q, idx);
                            // With n = 7 and 5 points, Mathf.Clamp gives index 4, the last point.
                            // A negative n gives index 0.
                            spot = route == null || route.Points.Count == 0 ? (Vector3?)null
                                : route.Points[Mathf.Clamp(n, 0, route.Points.Count - 1)];
                            break;
                        // track: a point along the trail it reads.
                        case "trail":
                            var trail = QuestRoutes.Trail(q, idx);
                            spot = trail == null || trail.Count == 0 ? (Vector3?)null
                                : trail[Mathf.Clamp(n, 0, trail.Count - 1)];
                            break;
                        // scout: a vantage point.
                        case "watch":
                            var vantages = QuestRoutes.Vantage(q, idx);
                            spot = vantages == null || vantages.Count == 0 ? (Vector3?)null
                                : vantages[Mathf.Clamp(n, 0, vantages.Count - 1)];
                            break;
                        case "captive":
                            var area = QuestAreas.Get(q, idx);
                            // A captive area's first spot is taken as the captive's place,
                            // whatever n is.
                            spot = area == null || area.Spots.Count == 0 ? (Vector3?)null : area.Spots[0];
                            break;
                        case "spot":
                            var spots = QuestAreas.Get(q, idx);
                            // For a 3-spot area, n = 3 gives null and so ends in the "not known
                            // yet" exception below.
                            spot = spots == null || spots.Spots.Count <= n ? (Vector3?)null : spots.Spots[n];
                            break;
                        // Looks up the NPC named by the objective's target and uses its found
                        // position, which may be null.
                        case "target": spot = QuestManager.NpcPosition(QuestManager.Npc(o.target)); break;
                        default: throw new ArgumentException(
                            "at: giver | start | end | point | trail | watch | captive | spot | target");
                    }
                    // Every case that could not place the spot ends here rather than teleporting
                    // to a default position.
                    if (!spot.HasValue)
                        throw new InvalidOperationException("not known yet (the world or the camps)");
                    // By default the player lands 1.5 units along x from the spot. dx and dz
                    // override the offset, and y is replaced just below.
                    Vector3 to = spot.Value + new Vector3((float?)args["dx"] ?? 1.5f, 0f,
                        (float?)args["dz"] ?? 0f);
                    // The height starts as terrain height plus 1.5, or the spot's own y plus 1.5
                    // when there is no generator. For example, terrain height 22 gives y = 23.5.
                    to.y = (WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(to.x, to.z) : to.y) + 1.5f;
                    // Where the zone is loaded and a ground height is read, that height wins with
                    // a smaller lift. Ground at 22.4 gives y = 22.7, so the player lands on built
                    // or placed ground rather than on raw terrain.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(to)
                        && ZoneSystem.instance.GetGroundHeight(to, out float gh))
                        to.y = gh + 0.3f;
                    // Clear any teleport in progress and hold the cooldown before moving.
                    TestTeleporting.Invoke(Me) = false;
                    // The cooldown field is set to 10 before the call, and the teleport goes out
                    // right after with the current rotation kept.
                    TestTeleportCooldown.Invoke(Me) = 10f;
                    Me.TeleportTo(to, Me.transform.rotation, true);
                    // Only the rounded x and z are returned, since y was derived from the ground.
                    result = new { x = Math.Round(to.x), z = Math.Round(to.z) };
                    return true;
                }

                case "qt_escort_goto":
                {
                    // Set the asker's body down where a run's companion is standing (or its goal),
                    // to reproduce a stuck one on demand. `at`: "npc" | "goal"; `point`, if given,
                    // aims at that index of the run's route instead.
                    string key = (string)args["key"] ?? throw new ArgumentException("key");
                    // The run is found by exact key match among the runs this client tracks. A
                    // client that has no such run throws instead of guessing a position.
                    QuestRunClient.RunState run = QuestRunClient.Runs.FirstOrDefault(r => r.Key == key)
                        ?? throw new InvalidOperationException("this game has no state for that run");
                    // Any value of "at" other than "npc", including none, picks the run's goal.
                    Vector3 spot = (string)args["at"] == "npc" ? run.At : run.Goal;
                    if (args["point"] != null)
                    {
                        // The key is read as quest id, then '#', then objective index, split at
                        // the last '#'. For example "camp#2" gives quest "camp" and objective 2.
                        int cut = key.LastIndexOf('#');
                        QuestDef qd = QuestManager.Get(key.Substring(0, cut));
                        int oIndex = int.Parse(key.Substring(cut + 1));
                        QuestRoutes.Route route = qd.objectives[oIndex].type == "rescue"
                            ? QuestRoutes.Home(qd, oIndex) : QuestRoutes.Path(qd, oIndex);
                        // A rescue objective uses the Home route and any other type uses Path. The
                        // requested point is clamped into range just as in qt_goto.
                        spot = route.Points[Mathf.Clamp((int)args["point"], 0, route.Points.Count - 1)];
                    }
                    // The default offset here is 3 units along x with none along z, a little
                    // farther out than qt_goto's 1.5.
                    Vector3 to = spot + new Vector3((float?)args["dx"] ?? 3f, 0f, 0f);
                    // The same height rule as qt_goto applies: terrain plus 1.5, replaced by
                    // loaded ground height plus 0.3 when that can be read.
                    to.y = (WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(to.x, to.z) : to.y) + 1.5f;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(to)
                        && ZoneSystem.instance.GetGroundHeight(to, out float gh))
                        to.y = gh + 0.3f;
                    TestTeleporting.Invoke(Me) = false;
                    TestTeleportCooldown.Invoke(Me) = 10f;
                    Me.TeleportTo(to, Me.transform.rotation, true);
                    result = new { x = Math.Round(to.x), z = Math.Round(to.z) };
                    return true;
                }

                case "qt_status":
                {
                    // Every driven quest this client holds now, and each one's own phrase - what
                    // a bot relies on when how long something takes is not a fixed number.
                    var p = Me;
                    var rows = new List<object>();
                    // Walks the ids of the player's active quests. An id with no loaded definition
                    // is skipped rather than failing the whole report.
                    foreach (string id in QuestState.Get(p).Active.Keys)
                    {
                        QuestDef qd = QuestManager.Get(id);
                        if (qd == null) continue;
                        for (int i = 0; i < qd.objectives.Count; i++)
                        {
                            // Only objectives the run client drives get a row. Others in the same
                            // quest are left out.
                            if (!QuestRunClient.Handles(qd.objectives[i])) continue;
                            // Status returns the phrase and, through out parameters, an optional
                            // position and a text for where to go next. The position is reported
                            // as rounded x and z, or null.
                            string phrase = QuestRunClient.Status(p, qd, i, out var at, out string where);
                            rows.Add(new
                            {
                                quest = qd.id, obj = i, type = qd.objectives[i].type,
                                progress = QuestManager.Progress(p, qd, i), count = qd.objectives[i].count,
                                status = phrase, next = where,
                                at = at.HasValue ? new[] { Math.Round(at.Value.x), Math.Round(at.Value.z) } : null,
                                item = QuestItems.Has(p, qd.id),
                                startable = QuestRunClient.Startable(p, qd),
                                // The item a deliver step wants and was not given.
                                missingItem = QuestRunClient.MissingItem(p, qd)
                            });
                        }
                    }
                    // Besides the per-objective rows, this reports client-wide counters, pins and
                    // every tracked run. A run counts as spawned only when ZNetScene currently
                    // finds an instance for its NPC id. Inventory items are filtered by
                    // QuestItems.Is and show the quest from their custom data. companionsrc reads
                    // "ok" when QuestCompanionPrefab.Problem is null.
                    result = new
                    {
                        runs = rows.ToArray(),
                        claims = QuestRunClient.Claims,
                        credits = QuestRunClient.CreditsTaken,
                        marks = QuestRunClient.MarkCount,
                        watch = QuestRunClient.TestWatch(),
                        companions = QuestCompanion.Count,
                        pins = QuestRunClient.Pins(p).Select(x => new
                        {
                            key = x.Key, kind = x.Kind, label = x.Label,
                            x = Math.Round(x.Pos.x), z = Math.Round(x.Pos.z)
                        }).ToArray(),
                        active = QuestRunClient.Runs.Select(r => new
                        {
                            key = r.Key, kind = r.Kind, phase = r.Phase.ToString(),
                            fresh = r.Fresh, health = Math.Round(r.Health, 2), next = r.Next, count = r.Count,
                            left = Math.Round(r.Left), away = Math.Round(r.Away), won = r.Won, result = r.Result,
                            x = Math.Round(r.At.x), z = Math.Round(r.At.z),
                            npc = r.Npc.ToString(),
                            spawned = ZNetScene.instance != null && ZNetScene.instance.FindInstance(r.Npc) != null
                        }).ToArray(),
                        items = p.GetInventory().GetAllItems().Where(QuestItems.Is).Select(it => new
                        {
                            name = it.m_shared.m_name, quest = it.m_customData["ValheimMMO.QuestItem"],
                            prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null
                        }).ToArray(),
                        registered = QuestItems.Registered.ToArray(),
                        companionsrc = QuestCompanionPrefab.Problem ?? "ok"
                    };
                    return true;
                }

                case "qt_cart":
                    // Every driven companion that carries a cart - whether it is pulling right
                    // now - with the cart's position, its lowest rendered part's height above the
                    // ground, and which network, collider and body components it carries.
                    result = QuestCompanion.All.Where(c => !string.IsNullOrEmpty(c.Def?.pullCart)).Select(c =>
                    {
                        GameObject cart = c.CartObject;
                        Vector3 at = c.transform.position;
                        // With no cart object, the cart position falls back to the companion's
                        // own, so the offset below comes out 0.
                        Vector3 cartAt = cart != null ? cart.transform.position : at;
                        // The ground under the cart itself, read from ZoneSystem.GetGroundHeight.
                        float ground = cartAt.y;
                        // ground keeps the cart's own y unless there is a cart and a ZoneSystem.
                        // In that case GetGroundHeight writes its reading into it.
                        if (cart != null && ZoneSystem.instance != null)
                            ZoneSystem.instance.GetGroundHeight(cartAt, out ground);
                        // y is zeroed so the offset measures horizontal distance only.
                        Vector3 off = new Vector3(cartAt.x - at.x, 0f, cartAt.z - at.z);
                        float lowest = cartAt.y;
                        if (cart != null)
                        {
                            Renderer[] rs = cart.GetComponentsInChildren<Renderer>(true);
                            if (rs.Length > 0)
                            {
                                // The bounds start from the first renderer's bounds rather than an
                                // empty Bounds, which would otherwise pull the origin into the
                                // box.
                                Bounds b = rs[0].bounds;
                                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                                // lowest is later reported minus the ground height. A lowest point
                                // of 31.8 over ground at 32.0 reports -0.2, so negative values
                                // mean the cart dips into the ground.
                                lowest = b.min.y;
                            }
                        }
                        // behind compares the unnormalized offset with the companion's forward
                        // vector. A cart 2 units straight back gives a dot of -2, and any cart up
                        // to 0.5 along forward still counts. The component counts read -1 when
                        // there is no cart.
                        return new
                        {
                            key = c.Key, pulling = c.PullingCart, cart = c.Def.pullCart,
                            x = Math.Round(at.x, 1), z = Math.Round(at.z, 1),
                            cartx = Math.Round(cartAt.x, 1), cartz = Math.Round(cartAt.z, 1),
                            offset = Math.Round(off.magnitude, 2), behind = cart != null &&
                                Vector3.Dot(off, c.transform.forward) <= 0.5f,
                            lowest = Math.Round(lowest - ground, 2),
                            zdo = cart != null && cart.GetComponentInChildren<ZNetView>(true) != null,
                            colliders = cart != null ? cart.GetComponentsInChildren<Collider>(true).Length : -1,
                            bodies = cart != null ? cart.GetComponentsInChildren<Rigidbody>(true).Length : -1,
                            vagons = cart != null ? cart.GetComponentsInChildren<Vagon>(true).Length : -1
                        };
                    }).ToArray();
                    return true;

                case "qt_start":
                {
                    QuestDef q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    int idx = (int?)args["objective"] ?? 0;
                    // The message total is taken before Start so that MessagesSince returns only
                    // the messages that call produced.
                    int sent = MessagesTotal;
                    QuestRunClient.Start(Me, q, idx);
                    // sent is always true. Whether the start took hold shows in startable and the
                    // captured messages.
                    result = new { sent = true, startable = QuestRunClient.Startable(Me, q),
                        messages = MessagesSince(sent) };
                    return true;
                }

                case "qt_claim":
                {
                    // Send one driven quest claim (a creature step or a demand) through the
                    // client's claim path.
                    QuestDef q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    ZDOID target = ZDOID.None;
                    // target is read as two numbers joined by ':', the first parsed as a long and
                    // the second as a uint. Text with no colon leaves ZDOID.None, and non-numeric
                    // parts throw from Parse.
                    string raw = (string)args["target"];
                    if (raw != null && raw.Contains(":"))
                    {
                        string[] parts = raw.Split(':');
                        target = new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1]));
                    }
                    // kind is required, while objective and step default to 0. The claim count
                    // returned afterwards shows whether the call was counted.
                    QuestRunClient.TestClaim((string)args["kind"] ?? throw new ArgumentException("kind"), q,
                        (int?)args["objective"] ?? 0, (int?)args["step"] ?? 0, target);
                    result = new { sent = true, claims = QuestRunClient.Claims };
                    return true;
                }

                case "qt_items":
                {
                    // The inventory visit: `do: take` takes the quest item, anything else asks
                    // for another one for the given objective.
                    QuestDef q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    int idx = (int?)args["objective"] ?? 0;
                    // "take" calls QuestItems.Take for the quest's item. Any other value, or none,
                    // asks the run client for another item for the given objective.
                    bool did = (string)args["do"] == "take"
                        ? QuestItems.Take(Me, q.id)
                        : QuestRunClient.TakeAnother(Me, q, idx);
                    // The reply also reports whether the player still has the item and what item a
                    // deliver step still wants.
                    result = new { took = did, has = QuestItems.Has(Me, q.id),
                        missing = QuestRunClient.MissingItem(Me, q) };
                    return true;
                }

                case "qt_stash":
                {
                    // Moves the quest item through the real inventory operations - a chest
                    // transfer (Inventory.MoveItemToThis) and the ground drop (Humanoid.DropItem).
                    QuestDef q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    // Picks the first bag item that QuestItems.Is accepts and throws when there is
                    // none.
                    ItemDrop.ItemData item = Me.GetInventory().GetAllItems().FirstOrDefault(QuestItems.Is)
                        ?? throw new InvalidOperationException("no quest item for that quest in the bags");
                    // A new 4 by 2 inventory named "qt_test" takes the chest's place for the
                    // transfer.
                    Inventory chest = new Inventory("qt_test", null, 4, 2);
                    // One unit of the item goes to slot (0, 0) of that inventory.
                    bool stashed = chest.MoveItemToThis(Me.GetInventory(), item, 1, 0, 0);
                    // The drop runs right after on the same item data. The reply reports both
                    // outcomes and whether the player still has the quest item.
                    bool dropped = Me.DropItem(Me.GetInventory(), item, 1);
                    result = new { stashed, dropped, has = QuestItems.Has(Me, q.id) };
                    return true;
                }

                case "qt_free":
                {
                    // Let the nearest captive of that quest and objective go, through the
                    // client's claim path.
                    QuestDef q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    int idx = (int?)args["objective"] ?? 0;
                    // Companions are matched by the same quest object and objective index, and the
                    // nearest one to the player is chosen.
                    QuestCompanion c = QuestCompanion.All.Where(x => x.Quest == q && x.Index == idx)
                        .OrderBy(x => Vector3.Distance(x.transform.position, Me.transform.position))
                        .FirstOrDefault() ?? throw new InvalidOperationException("no bound captive of that quest here");
                    // Stand next to it the way the player would.
                    if (Vector3.Distance(c.transform.position, Me.transform.position) > 4f)
                        Me.TeleportTo(c.transform.position + new Vector3(1.5f, 0.3f, 0f),
                            Me.transform.rotation, true);
                    // The claim is only sent after the player is within 4 units, teleported if
                    // needed to 1.5 along x and 0.3 above the captive. It uses step 0 and no
                    // target.
                    QuestRunClient.TestClaim("free", q, idx, 0, ZDOID.None);
                    // freed is read right after sending, together with the captive's hover text.
                    result = new { sent = true, freed = QuestRunClient.CanFree(Me, c), hover = c.Body.GetHoverText() };
                    return true;
                }

                case "qt_capture":
                {
                    // Capture driven by name: with `spawn`, the prefab is spawned a few metres
                    // ahead and nothing is captured yet; otherwise the nearest living creature of
                    // the objective's kind is captured through the client path. `share` sets its
                    // health to that share of its maximum first, where this client owns it.
                    QuestDef q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    int idx = (int?)args["objective"] ?? 0;
                    ObjectiveDef obj = q.objectives[idx];
                    string spawn = (string)args["spawn"];
                    // Spawning only happens when "spawn" is given. The creature search below then
                    // runs anyway, and the spawned creature is picked only if it is the nearest
                    // match.
                    if (spawn != null) Spawn(spawn, 3f, 1);
                    // A living character matches when KillMatches accepts the objective's target
                    // (or "" when null), the prefab name with its instance id stripped, and the
                    // character's m_name.
                    Character c = Character.GetAllCharacters()
                        .Where(x => !x.IsDead() && QuestManager.KillMatches(obj.target ?? "",
                            MonsterIdentity.StripInstanceId(Utils.GetPrefabName(x.gameObject)), x.m_name))
                        .OrderBy(x => Vector3.Distance(x.transform.position, Me.transform.position))
                        .FirstOrDefault() ?? throw new InvalidOperationException("no such creature near");
                    // The default of -1 leaves health alone. A share of 0.2 on a creature with 500
                    // maximum health sets it to 100, but only where this client owns the creature.
                    float share = (float?)args["share"] ?? -1f;
                    if (share >= 0f && c.IsOwner()) c.SetHealth(c.GetMaxHealth() * share);
                    int sent = MessagesTotal;
                    // When "spawn" was given, TryCapture is never called and held is false.
                    bool held = spawn == null && QuestRunClient.TryCapture(Me, c);
                    result = new
                    {
                        held, owned = c.IsOwner(), health = Math.Round(c.GetHealthPercentage(), 2),
                        id = c.GetZDOID().ToString(),
                        distance = Math.Round(Vector3.Distance(c.transform.position, Me.transform.position), 1),
                        hint = QuestRunClient.CaptureHint(c),
                        // The messages this attempt produced.
                        messages = MessagesSince(sent)
                    };
                    return true;
                }

                case "qt_runs":
                    // Returns QuestRuns.Report() unchanged as the result.
                    result = QuestRuns.Report();
                    return true;

                case "qt_run":
                {
                    // A missing key is passed on as "" to whichever QuestRuns test call is chosen.
                    string key = (string)args["key"] ?? "";
                    // "do" defaults to "advance". advance moves 1 step unless "steps" is given,
                    // and skip defaults to 30 seconds.
                    switch ((string)args["do"] ?? "advance")
                    {
                        case "advance": result = QuestRuns.TestAdvance(key, (int?)args["steps"] ?? 1); break;
                        case "skip": result = QuestRuns.TestSkip(key, (float?)args["seconds"] ?? 30f); break;
                        case "win": result = QuestRuns.TestEnd(key, true, null); break;
                        case "fail": result = QuestRuns.TestEnd(key, false, (string)args["reason"]); break;
                        case "kill": result = QuestRuns.TestKillCompanion(key); break;
                        case "clear": result = QuestRuns.TestClearAdds(key); break;
                        // This action returns nothing itself, so a fixed text is reported in its
                        // place.
                        case "captives": QuestRuns.TestCaptivesNow(); result = "captives back now"; break;
                        default: throw new ArgumentException("do: advance | skip | win | fail | kill | clear | captives");
                    }
                    // The action's own result is wrapped together with a fresh report taken after
                    // the action ran.
                    result = new { done = result, run = QuestRuns.Report() };
                    return true;
                }

                default:
                    // Unknown commands return false with result still null.
                    return false;
            }
        }
    }
}
