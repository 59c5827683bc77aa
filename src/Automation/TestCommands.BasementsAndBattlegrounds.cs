using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using ValheimMMO.Bank;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Building;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Social;
using HarmonyLib;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Test-only commands for the control channel. Separate file, separate patches,
    /// nothing here runs in a normal game unless someone sends the frame. Everything
    /// goes through the same methods the UI uses - the whole point is that a command
    /// can neither perform something a button cannot nor hide a failure a button shows.
    /// </summary>
    public static partial class TestCommands
    {
        /// <summary>Index-based moves so two identical prefabs cannot be confused.</summary>
        static object BankMove(string prefab, int? count, bool store)
        {
            // The bank inventory exists only while the window is open. Without it there is nowhere
            // to move to or from, so this throws.
            var bag = BankClient.TestInventory
                ?? throw new InvalidOperationException("the bank window is not open");
            var inv = Me.GetInventory();
            var from = store ? inv : bag;
            var to   = store ? bag : inv;
            // Only the first case-insensitive match by drop prefab moves. Items with no drop
            // prefab can never match.
            var item = from.GetAllItems().FirstOrDefault(i =>
                       i.m_dropPrefab != null &&
                       string.Equals(i.m_dropPrefab.name, prefab,
                                     StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"'{prefab}' is not in the {(store ? "inventory" : "bank")}");

            // Snapshot of the message total, so only messages raised by this move come back.
            int before = MessagesTotal;
            // Soft-equip
            int amount = item.m_stack;
            // Storing an equipped item unequips it first, without equip effects. Withdrawing never
            // touches equipment.
            if (count.HasValue && count.Value < item.m_stack && EmptySlot(to).x < 0)
                throw new InvalidOperationException("no empty slot");
            if (store && item.m_equipped) Me.UnequipItem(item, triggerEquipEffects: false);
            // A partial move happens only when count is below the stack. A null count, or one at
            // or above the stack, moves the whole stack through the plain overload.
            if (count.HasValue && count.Value < item.m_stack)
            {
                // The split part needs a slot of its own. With no empty slot the command throws
                // before anything moves, so nothing is half done.
                var slot = EmptySlot(to);
                if (slot.x < 0) throw new InvalidOperationException("no empty slot");
                to.MoveItemToThis(from, item, count.Value, slot.x, slot.y);
            }
            else to.MoveItemToThis(from, item);

            // Only the item's presence in the source after the move is checked: if it is still
            // there, its remaining stack counts, and if not, the result is 0.
            int left = from.ContainsItem(item) ? item.m_stack : 0;
            return new
            {
                requested = count ?? amount,
                moved = amount - left,
                messages  = MessagesSince(before)
            };
        }

        /// <summary>
        /// Scans row by row, top-left first. (-1, -1) means the inventory has no empty slot, and
        /// callers must check x before using it.
        /// </summary>
        static Vector2i EmptySlot(Inventory inv)
        {
            for (int y = 0; y < inv.GetHeight(); y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        /// <summary>Loot bindings within the inventory, for asserting BoP/BoE behaviour.</summary>
        static object ItemBinding(string prefab) =>
            Me.GetInventory().GetAllItems()
              .Where(i => i.m_dropPrefab != null &&
                          string.Equals(i.m_dropPrefab.name, prefab,
                                        StringComparison.OrdinalIgnoreCase))
              .Select(i => new
              {
                  binding  = Binding.Get(i).ToString(),
                  boundTo  = Binding.BoundTo(i),
                  tradable = Binding.CanTrade(i),
                  equipped = i.m_equipped,
                  rarity   = LootRoller.HasRarity(i) ? LootRoller.GetRarity(i).ToString() : null,
                  tooltip  = Localization.instance
                                .Localize(ItemDrop.ItemData.GetTooltip(
                                    i, i.m_quality, false, Game.m_worldLevel))
                                .Split(new[]{'\n'}).Take(3).ToArray(),
                  custom   = i.m_customData
              }).ToArray<object>();

        static object LootList() =>
            LootWindow.Entries.Select(e => new
            {
                prefab = e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "",
                count  = e.Item.m_stack,
                gear   = LootWindow.IsGear(e.Item)
            }).ToArray<object>();

        /// <summary>
        /// Roll a rarity onto an item without killing anything, and say what came
        /// out. <c>to</c> puts it in the inventory (so it can be inspected, sold or
        /// discarded afterwards) or in the loot window. The roll happens server-side
        /// exactly as it does for real drops, because it reaches it through
        /// <see cref="LootRoller.PendingRarity"/>.
        /// </summary>
        static object GiveRolled(JObject args)
        {
            string prefab = (string)args["prefab"] ?? throw new ArgumentException("prefab missing");
            var item = ItemCodec.NewItem(prefab, 1, 1)
                       ?? throw new ArgumentException($"no item '{prefab}'");
            // Rarity defaults to Rare and is matched by name without regard to case. An unknown
            // name throws from Enum.Parse.
            var rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);

            // Forcing the element is how this is tested: a plain roll has a 1 in 80
            // chance of following the mob, so "ember" onto a springcap would come back
            // "other" about 99 times out of 100 and the test would learn nothing.
            string forced = (string)args["element"];
            bool forceElement = forced != null && forced != "none";
            WandElement? element = forceElement ? WeaponElements.Parse(forced)
                ?? throw new ArgumentException($"unknown element '{forced}'") : (WandElement?)null;
            // These statics are read by the roll itself, so they are set just before ApplyRarity
            // and cleared in the finally; a throw from the roll cannot leave a forced element
            // behind for real drops. An unknown element throws on the line above, before either
            // flag is touched.
            WeaponElements.ForceRoll = forceElement;
            WeaponElements.ForceElement = element;

            // straight after the upgrade, which is the moment the element rolls for
            // real and the only time it does - so it is what the test has to drive
            try { LootRoller.ApplyRarity(item, rarity, (int?)args["tier"] ?? 0,
                                         ItemRole.Weapon, null, forced != "none", true); }
            finally { WeaponElements.ForceRoll = false; WeaponElements.ForceElement = null; }
            var bind = (string)args["bind"];
            // "BoP" and "BoE" map to their bind types, and any other given value makes the item
            // Free. With no bind argument, the binding stays whatever the roll left.
            if (bind != null) Binding.Set(item,
                bind == "BoP" ? BindType.OnPickup : bind == "BoE" ? BindType.OnEquip : BindType.Free);

            // to is "loot", "distribute", or anything else (including absent), which means the
            // inventory.
            bool toLoot = (string)args["to"] == "loot";
            if ((string)args["to"] == "distribute")
            {
                // The real death-drop path: csgroup members get the item, everyone
                // else gets nothing, and a lone character keeps the loot window.
                LootDistributor.Distribute(Me, new List<ItemDrop.ItemData> { item },
                                           Me.transform.position + Vector3.up);
                // Distribute decides where the item goes, so this result names no binding and no
                // destination.
                return new { prefab, rarity = rarity.ToString(), to = "distribute" };
            }
            // If the inventory is full, this throws after the roll, and the rolled item is then
            // dropped.
            if (toLoot) LootWindow.Add(item, Me.transform.position + Vector3.up);
            else if (!Me.GetInventory().AddItem(item)) throw new InvalidOperationException("inventory full");

            return new { prefab, rarity = rarity.ToString(), binding = Binding.Get(item).ToString(),
                         to = toLoot ? "loot" : "inventory" };
        }

        /// <summary>
        /// A container never keeps soft-equipped gear, and refusing it is the wrong
        /// answer: pulling a freshly looted weapon off the body has cost the player
        /// their best item before. The test pins down both halves - it goes in, and
        /// it is never left with a mark on it.
        /// </summary>
        static object ChestStore(string prefab)
        {
            var inv = Me.GetInventory();
            var item = Find(prefab) ?? throw new ArgumentException("not in inventory");
            // A fresh 4x2 chest that exists only inside this command.
            var chest = new Inventory("Test chest", null, 4, 2);
            // Snapshot of the message total, so only messages raised by the store come back.
            int before = MessagesTotal;
            chest.MoveItemToThis(inv, item);
            bool placed = chest.NrOfItems() > 0;
            // If the plain move placed nothing, try again with the whole stack
            // straight into the first slot.
            if (!placed) chest.MoveItemToThis(inv, item, item.m_stack, 0, 0);
            bool fit = chest.NrOfItems() > 0;
            // Everything goes back to the player, so the throwaway chest never keeps the item and
            // the test leaves the inventory stocked. back confirms that it returned.
            inv.MoveAll(chest);
            return new { fit, placed, back = Find(prefab) != null, messages = MessagesSince(before) };
        }

        // ── Sunken Crypt ──────────────────────────────
        // These go through the same server methods a door or a tome uses, including
        // the loop backs: a command that mimicked a successful reply instead of
        // waiting for one would keep passing against a server that refused it.

        static Vector3 ArgPoint(JObject a) => new Vector3(
            (float?)a["x"] ?? 0f, (float?)a["y"] ?? 0f, (float?)a["z"] ?? 0f);

        static object V3(Vector3 v) => new { x = v.x, y = v.y, z = v.z };

        /// <summary>
        /// A null room stays null in the reply instead of becoming an empty object.
        /// </summary>
        static object RoomView(BasementRoom r) => r == null ? null : new
        {
            id = r.Id.ToString(),
            depth = r.Depth,
            centreX = r.Center.x,
            centreY = r.Center.y,
            centreZ = r.Center.z,
            rootX = r.RootPos.x,
            rootY = r.RootPos.y,
            rootZ = r.RootPos.z
        };

        static bool TryHandleBasements(string cmd, JObject args, out object result)
        {
            result = null;
            // A missing key reads as null, and each case supplies its own default.
            string attr(string k) => (string)args[k];

            // Returning false on an unknown command lets the caller try the next handler.
            switch (cmd)
            {
                case "basement_state":
                    {
                        // There may be no local player. Then every position-based field is null or
                        // false instead of throwing.
                        var me = Player.m_localPlayer;
                        var at = me == null ? (Vector3?)null : me.transform.position;
                        result = new
                        {
                            server = Building.BasementServer.State(),
                            shell = Building.BasementShell.Describe(),
                            mine = at != null && Basements.IsBasement(at.Value),
                            node = at == null ? null : RoomView(Basements.RoomAt(at.Value, 1.5f)),
                            groundY = at?.y,
                            inInterior = me != null && me.InInterior(),
                            environment = EnvMan.instance != null
                                ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null,
                            lastPiece = Building.BasementClient.LastMessage
                        };
                        return true;
                    }

                case "basement_room":
                    {
                        var p = ArgPoint(args);
                        result = new
                        {
                            basement = Basements.IsBasement(p),
                            layer = World.HeightLayers.Layer(p.y),
                            room = RoomView(Basements.RoomAt(p, 1.5f)),
                            wardPoint = V3(Basements.WardPoint(p)),
                            warded = Basements.Warded(p),
                            buriedParadox = p.y > 1000f && !Basements.IsBasement(p)
                        };
                        return true;
                    }

                case "basement_doors":
                    {
                        var p = ArgPoint(args);
                        float r = (float?)args["radius"] ?? 60f;
                        result = Basements.Near(p, r)
                            .Select(d => (object)new
                            {
                                id = d.Id.ToString(),
                                depth = d.Depth,
                                x = d.Pos.x,
                                y = d.Pos.y,
                                z = d.Pos.z,
                                creator = d.Creator,
                                room = RoomView(Basements.RoomOf(d))
                            }).ToArray();
                        return true;
                    }

                case "basement_problem":
                    {
                        // Exactly what a player's own DoorIn/CryptStair sends off.
                        var p = ArgPoint(args);
                        // The stair flag is true only for this exact, case-sensitive name. An
                        // unknown player name gives owner id 0.
                        string prefab = attr("prefab") ?? "MMO_Basement";
                        // The scene or the prefab may be missing. tagged then reads false, and
                        // Problem is still asked with a null object.
                        var go = ZNetScene.instance?.GetPrefab(prefab);
                        var owner = CharacterServer.ByName(attr("name"));
                        result = new
                        {
                            prefab,
                            tagged = go != null,
                            problem = Building.BasementServer.Problem(go, p,
                                        prefab == "MMO_Basement",
                                        owner?.PlayerId ?? 0L)
                        };
                        return true;
                    }

                case "basement_problem_far":
                    {
                        // One door, many places, ONE command. The per-message cost was
                        // what let a daemon-only change pass every live check and still
                        // throttle a client - an ocean stair fires each frame for a
                        // second, so a half-millisecond cast is already a 30 ms hitch.
                        float x = (float?)args["x"] ?? 0f, z = (float?)args["z"] ?? 0f;
                        float y = (float?)args["y"] ?? 40f;
                        var go = ZNetScene.instance?.GetPrefab("MMO_Basement");
                        var owner = CharacterServer.ByName(attr("name"));
                        var places = new List<Vector3>();
                        // Four radii times eight bearings 45 degrees apart gives 32 places. For
                        // example, r = 300 and i = 2 gives a = PI/2, which is (x, y, z + 300). y
                        // defaults to 40.
                        foreach (float r in new[] { 300f, 800f, 2000f, 5000f })
                            for (int i = 0; i < 8; i++)
                            {
                                float a = i * Mathf.PI / 4f;
                                places.Add(new Vector3(x + Mathf.Cos(a) * r, y, z + Mathf.Sin(a) * r));
                            }
                        // GetTotalMemory(false) does not force a collection, so a collection
                        // during the loop can make allocatedKb too small or even negative;
                        // gcDuringRun says when that reading cannot be trusted. The >> 10 turns
                        // bytes into KiB.
                        long mem0 = GC.GetTotalMemory(false);
                        int gc0 = GC.CollectionCount(0);

                        var sw = Stopwatch.StartNew();
                        double worst = 0;
                        var verdicts = new List<string>();
                        foreach (var place in places)
                        {
                            // Each call is timed off the one running stopwatch. worst keeps the
                            // slowest single call, and that is what perCallMs reports, not the
                            // average.
                            double start = sw.Elapsed.TotalMilliseconds;
                            verdicts.Add(Building.BasementServer.Problem(go, place, true,
                                                                         owner?.PlayerId ?? 0L));
                            worst = Math.Max(worst, sw.Elapsed.TotalMilliseconds - start);
                        }
                        sw.Stop();
                        result = new
                        {
                            places = places.Count,
                            totalMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1),
                            perCallMs = Math.Round(worst, 1),
                            allocatedKb = (GC.GetTotalMemory(false) - mem0) >> 10,
                            gcDuringRun = GC.CollectionCount(0) != gc0,
                            refusals = verdicts.Count(v => v != null),
                            firstRefusal = verdicts.FirstOrDefault(v => v != null)
                        };
                        return true;
                    }

                case "basement_ghost":
                    {
                        // The server needs no Ghost component at all: it is judged off
                        // the prefab name, the same way every defence object is. This is
                        // the paradox the Watch exists to fix, judged where the dying
                        // character actually is rather than at the stair.
                        var p = ArgPoint(args);
                        string prefab = attr("prefab") ?? "MMO_Basement";
                        var go = ZNetScene.instance?.GetPrefab(prefab);
                        bool stair = prefab == "MMO_Basement";
                        result = new
                        {
                            refusal = Basements.IsBasement(p)
                                ? Basements.InsideRefusal(go, p, stair)
                                : stair ? Basements.GroundRefusal(p, null) : null
                        };
                        return true;
                    }

                case "basement_enter_check":
                    {
                        // The LOOK: the refusal has to be shown to its owner, not only
                        // counted on the host, and this is the call the watcher makes.
                        // Adds no grace, so it is safe to call to ask.
                        string nm = attr("name");
                        long peer = ServerPlayers.PeerOf(nm);
                        string why = Building.BasementServer.EnterProblem(
                            peer, nm, ParseZdo(attr("zdo")), out var at);
                        result = new { peer, why, room = RoomView(at) };
                        return true;
                    }

                case "basement_fill_check":
                    {
                        // Says what WOULD be taken away before anything is, so the
                        // gravestone count can be asserted rather than inferred from
                        // the pile it left behind.
                        string nm = attr("name");
                        long peer = ServerPlayers.PeerOf(nm);
                        string why = Building.BasementServer.FillProblem(
                            peer, nm, ParseZdo(attr("zdo")), out var door);
                        var at = Basements.RoomOf(door);
                        int touching = 0, total = 0;
                        // With no room for the door, touching and total stay 0 rather than being
                        // left unset.
                        if (at != null) Building.BasementServer.Contents(at, out touching, out total);
                        result = new { peer, why, touching, total };
                        return true;
                    }

                // Fire and forget: sent only says the request left, not that the server accepted
                // it.
                case "basement_go":
                    Building.BasementClient.GoDown(ParseZdo(attr("zdo")));
                    result = new { sent = true };
                    return true;

                case "basement_up":
                    Building.BasementClient.GoUp();
                    result = new { sent = true };
                    return true;

                case "basement_fill":
                    Building.BasementClient.FillIn(ParseZdo(attr("zdo")));
                    result = new { sent = true };
                    return true;

                case "basement_raw_teleport":
                    {
                        // TestSend is NOT what the assertions want: it bypasses the
                        // client's ground patch. This goes through Player.TeleportTo,
                        // so the probe can confirm the patch fires - a command that
                        // dodged it would keep reporting pass after the patch broke.
                        var p = ArgPoint(args);
                        // ok is whatever TeleportTo returns. The move goes through the patched
                        // path on purpose.
                        result = new { ok = Me.TeleportTo(p, Me.transform.rotation, false) };
                        return true;
                    }

                case "basement_watch_now":
                    // Expire one player's grace NOW instead of waiting it out, so the
                    // Watch's enforcement path runs inside the test rather than a
                    // minute later with nothing watching.
                    Building.BasementServer.ClearGrace(ServerPlayers.PeerOf(attr("name")));
                    result = new { cleared = true };
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Battlegrounds commands. Two different jobs, kept apart on purpose:
        /// <c>bg_preview</c> turns a reviewer's own game into the arena for SEEING it,
        /// <c>bg_*</c> drives it for ASSERTING things. Neither is a test hook into the
        /// production path - both call the same methods the real client and server run.
        /// </summary>
        static bool TryHandleBattlegrounds(string cmd, JObject args, out object result)
        {
            result = null;
            // Returning false on an unknown command lets the caller try the next handler.
            switch (cmd)
            {
                case "bg_validate":
                    result = BgValidate();
                    return true;

                case "bg_state":
                    result = BgState();
                    return true;

                case "bg_queue":
                    // Map defaults to "any" and party defaults to false.
                    BgClient.Queue((string)args["map"] ?? "any", (bool?)args["party"] ?? false);
                    result = new { sent = true };
                    return true;

                case "bg_accept":
                    BgClient.Accept();
                    result = new { sent = true };
                    return true;

                case "bg_decline":
                    // Like the other requests here, this reports only that the request was sent;
                    // the reply arrives later.
                    BgClient.Request("decline");
                    result = new { sent = true };
                    return true;

                case "bg_leave":
                    BgClient.Request("leave");
                    result = new { sent = true };
                    return true;

                case "bg_leave_queue":
                    BgClient.Request("leave_queue");
                    result = new { sent = true };
                    return true;

                case "bg_status":
                    BgClient.Request("status");
                    result = new { sent = true };
                    return true;

                case "bg_info":
                    BgClient.Request("info");
                    result = new { sent = true };
                    return true;

                case "bg_report":
                {
                    string who = (string)args["name"];
                    BgClient.Request("report", r => r.name = who);   // reports answer with ok/reason too
                    result = new { sent = true };
                    return true;
                }

                case "bg_goto":
                    result = BgGoto(args);
                    return true;

                // The asserted question, aimed at a player rather than at a key.
                case "bg_canpvp":
                {
                    string name = (string)args["name"];
                    // Matches the exact, case-sensitive name among loaded players only. A player
                    // out of range falls through to the match roster below.
                    var other = Player.GetAllPlayers()
                        .FirstOrDefault(p => p.GetPlayerName() == name);
                    if (other == null)
                    {
                        var self = BgClient.Me;
                        var theirs = BgClient.Match?.players.FirstOrDefault(p => p.name == name);
                        if (theirs == null) throw new ArgumentException("no such player near or in the match");
                        // The daemon's answer is "on opposing teams", which is not yet
                        // enough to deal - the fatal test is the real wound. So this
                        // cannot be asserted true for two players who may still be
                        // walking up to each other; the in-game kill is what proves it.
                        bool daemon = BgClient.Active && self != null
                            && !self.fallen && !theirs.fallen
                            && self.team != theirs.team;
                        // A player who is not loaded is always reported as refused and not lethal,
                        // because no real wound can be checked.
                        result = new { allowed = daemon, refused = true, opposing = daemon, lethal = false };
                        return true;
                    }
                    bool mine = BgClient.Decide(Me, other, out bool opposing);
                    result = new { allowed = Combat.CanPvP(Me, other), refused = mine,
                                   opposing, lethal = true };
                    return true;
                }

                // Rebuild before reading Bounds, or land could read as the stale
                // pre-rebuild numbers and the bug would come back unnoticed.
                case "bg_rebuild":
                    result = new { terrainNodes = BgArena.Rebuild() };
                    return true;

                // The arena floor, named so a probe can read its transform and check
                // the render shadow agrees - this is what made terrain stop at the
                // parent instead of at its rendered limits.
                case "bg_ground":
                    result = BgGround(args);
                    return true;

                case "bg_preview":
                {
                    // Undoes each of the three settings the preview turns on: the preview origin,
                    // the forced environment and the debug time of day.
                    if ((bool?)args["off"] ?? false)
                    {
                        BgArena.Preview = null;
                        EnvMan.instance.SetForceEnvironment("");
                        EnvMan.instance.m_debugTimeOfDay = false;
                        result = new { on = false };
                        return true;
                    }
                    // An unknown map throws before any preview state changes.
                    var map = BgDefs.Get((string)args["map"]) ?? throw new ArgumentException("no such map");
                    int copy = (int?)args["copy"] ?? 0;
                    var at = BgDefs.Origin(map, copy);
                    BgArena.Preview = at;
                    BgArena.EnsureBuilt(map, copy);
                    EnvMan.instance.SetForceEnvironment(map.environment);
                    EnvMan.instance.m_debugTimeOfDay = true;
                    // An explicit time wins, and otherwise the map's own time of day is used.
                    EnvMan.instance.m_debugTime = (float?)args["time"] ?? map.dayTime;
                    result = new
                    {
                        on = true,
                        origin = new[] { at.x, at.y, at.z },
                        stats = BgArena.Stats(map, copy)
                    };
                    return true;
                }

                // What the arena terrain ACTUALLY renders, because the source asset is
                // not the problem: the polygon bounds and index count of the copied
                // mesh are bit-for-bit the source's. What differs is every renderer
                // except the one whose mesh the polygon points at - Valheim renders
                // from a GPU copy taken at load - and which shader the source material
                // uses. Both facts are asserted here rather than assumed.
                case "bg_terrain_material":
                {
                    var found = new List<object>();
                    // SortMode None gives no stable order, so entries may come back in a different
                    // order each run.
                    foreach (var mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(
                        FindObjectsSortMode.None))
                    {
                        // Only renderers named "terrain" whose direct parent is a battleground
                        // root are reported.
                        if (mr.name != "terrain" || mr.transform.parent == null
                            || !mr.transform.parent.name.StartsWith("ValheimMMO_Battleground")) continue;
                        // The property block OVERRIDES the material at draw time, so
                        // sharedMaterial alone would report _LodHideDistance = 0 on
                        // terrain that was really drawing to 20000 - and /bg_say did
                        // exactly that until the reader was fixed. Read the block too.
                        var block = new MaterialPropertyBlock();
                        mr.GetPropertyBlock(block);
                        // sharedMaterial is read rather than material, so probing does not create
                        // a per-renderer material copy.
                        var mat = mr.sharedMaterial;
                        found.Add(new
                        {
                            root = mr.transform.parent.name,
                            rendering = mr.enabled,        // false = drawn through the shadow copy
                            rendered = mr.isVisible,       // the OWNER gating it off is not here
                            layer = LayerMask.LayerToName(mr.gameObject.layer),
                            bounds = new[] { mr.bounds.min.y, mr.bounds.max.y,
                                             mr.bounds.size.x, mr.bounds.size.z },
                            shader = mat != null ? mat.shader.name : null,
                            renderQueue = mat != null ? mat.renderQueue : 0,
                            keywords = mat != null ? mat.shaderKeywords : null,
                            lodHide = block.GetFloat("_LodHideDistance")
                        });
                    }
                    // An empty list means no battleground terrain renderer is loaded.
                    result = found;
                    return true;
                }

                case "bg_server":
                    result = BgServer.Describe();
                    return true;

                case "bg_admin":
                    result = BgAdmin(args);
                    return true;

                default:
                    return false;
            }
        }
    }
}
