using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Building;

/// Ghost-building, client half. A plan is a ghost piece the server made
/// from the real prefab; it holds the prefab's snap points, so the normal
/// ghost preview snaps onto it like any other piece, and pressing Use with
/// the whole cost gathered is just the build.
///
/// Two ways to plan: the ghost-building toggle, or automatically when the
/// cost is not at hand.
[HarmonyPatch]
public static class GhostBuildClient
{
    private static ZRoutedRpc _registeredOn;
    private static bool _on;                // explicit ghost-building toggle
    public static bool On => _on;
    private static List<long> _ids;          // authoritative list of my characters
    public static bool KnowsAccount => _ids != null;
    private static float _helloAt;

    public static void Tick()
    {
        // With no network the game has ended. Clearing both forces a fresh registration and a new
        // hello in the next game.
        if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; _ids = null; return; }
        if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))   // re-register after a new game: new RPC peer
        {
            // The new server has not yet said which characters are this account's.
            _registeredOn = ZRoutedRpc.instance; _ids = null;
            _registeredOn.Register<ZPackage>("ValheimMMO_GhostReq", GhostBuildServer.OnRequest);
            _registeredOn.Register<ZPackage>("ValheimMMO_GhostReply", OnReply);
        }
        // Runs before the headless return, so a dedicated server still does its upkeep.
        GhostBuildServer.Tick();    // the server's own upkeep

        if (Core.Headless.Is) return;
        Player me = Player.m_localPlayer;
        if (me == null) return;
        // Hello repeats every 10 s until an "ids" reply gives a non-empty list.
        if (_ids == null && Time.time > _helloAt)
        {
            _helloAt = Time.time + 10f;
            Send("hello", null);
        }
        if (!me.InPlaceMode() || me.IsDead())
        {
            // Cleared so that going back to place mode hints again.
            _hinted = null;
            CheckSupport();
            return;
        }

        // Keys are ignored while typing, while a settings key is being captured, or while
        // abilities hold input.
        bool keys = !UI.UiKit.Typing && !UI.SettingsPanel.Capturing && Classes.AbilityRunner.CanTakeInput();
        if (keys && GhostBuild.Key.Down()) Toggle();

        GhostPiece aimed = Aimed(me);
        if (aimed != null && keys && ZInput.GetButtonDown("Use")) Confirm(aimed, false);

        Hint(me, aimed);
        CheckSupport();
    }

    public static void Toggle()
    {
        _on = !_on;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, _on
            ? "Ghost building on: clicks plan pieces without materials.\nUse (E) on a plan builds it; middle mouse removes it."
            : "Ghost building off.");
    }

    // ===== talking to the server =====

    internal static void Send(string op, Action<ZPackage> body)
    {
        if (ZRoutedRpc.instance == null) return;
        ZPackage pkg = new();
        pkg.Write(op);
        body?.Invoke(pkg);
        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_GhostReq", pkg);
    }

    private static void Say(MessageHud.MessageType where, string text)
    {
        Messages.Add(text);
        // The log keeps the newest 40 messages and drops the oldest first.
        if (Messages.Count > 40) Messages.RemoveAt(0);
        Player.m_localPlayer?.Message(where, text);
    }

    /// The "recent events" log: everything the server told this player
    /// about plans.
    public static readonly List<string> Messages = new();

    private static void OnReply(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null) return;
        long server;
        if (ZNet.instance.IsServer()) server = ZNet.GetUID();
        else
        {
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            server = peer == null ? -1L : peer.m_uid;
        }
        // Only replies from the server are taken. On a host, the server is this machine's own UID.
        if (sender != server) return;
        string op = pkg.ReadString();
        switch (op)
        {
            case "ids":
            {
                // The count is clamped to 0..64 so a bad value cannot drive a long read loop. A
                // negative count reads nothing.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 64);
                List<long> ids = new();
                for (int i = 0; i < n; i++) ids.Add(pkg.ReadLong());
                // An empty list is stored as null, so KnowsAccount stays false and hello keeps
                // repeating.
                _ids = ids.Count > 0 ? ids : null;
                // IsMine depends on _ids, so every ghost piece is shown again once the list
                // changes.
                foreach (GhostPiece g in UnityEngine.Object.FindObjectsByType<GhostPiece>(FindObjectsSortMode.None)) g.Show();
                break;
            }
            case "msg":
                Say(MessageHud.MessageType.Center, pkg.ReadString());
                break;
            case "placed":
            {
                // The ID is read only to move past it.
                pkg.ReadZDOID();
                GameObject prefab = ZNetScene.instance?.GetPrefab(pkg.ReadString());
                string name = prefab != null ? prefab.GetComponent<Piece>()?.m_name : null;
                Say(MessageHud.MessageType.TopLeft, "Planned " + Localize(name ?? "a piece"));
                break;
            }
            case "removed":
                pkg.ReadZDOID();
                Say(MessageHud.MessageType.TopLeft, "Plan removed");
                break;
            case "cleared":
                // Loops over a copy so it does not rely on Mine staying the same while pieces are
                // destroyed. Only plans this client owns are destroyed here.
                foreach (GhostPiece g in GhostPiece.Mine.ToList())
                {
                    ZNetView v = g != null ? g.View : null;
                    if (v == null || !v.IsValid() || !v.IsOwner()) continue;
                    ZNetScene.instance.Destroy(g.gameObject);
                }
                break;
            case "built":
            {
                ZDOID id = pkg.ReadZDOID(); bool ok = pkg.ReadBool(); string why = pkg.ReadString();
                // Clears the in-progress guard only when the reply is for the plan being
                // confirmed.
                if (id == _confirming) _confirming = ZDOID.None;
                Say(ok ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center, ok ? "Built from your plan" : why);
                break;
            }
        }
    }

    private static string Localize(string s) => Localization.instance == null ? s : Localization.instance.Localize(s);

    // ===== which plans are mine =====

    /// The server stamps mmo_ghost_by with the owner's profile ID; a plan
    /// is also yours where a ward lets you build.
    public static bool IsMine(ZDO z)
    {
        if (z == null) return false;
        long me = Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0;
        // A profile ID of 0 is skipped because GetLong returns 0 for a plan with no stamp, so
        // comparing with 0 would claim every unstamped plan.
        if (me != 0 && z.GetLong("mmo_ghost_by", 0L) == me) return true;
        // Plans stamped by any of this account's other characters also count.
        if (_ids != null && _ids.Contains(z.GetLong("mmo_ghost_by", 0L))) return true;
        Vector3 p = z.GetPosition();
        return Territory.Access.WardAt(p) && Territory.TerritoryClient.AllowedHere(p, Territory.WardPerm.Build, out _);
    }

    // ===== what am I pointing at =====

    private static readonly RaycastHit[] Hits = new RaycastHit[16];
    private static int _solidMask;

    /// The plan under the crosshair, found by my own ray cast rather than the
    /// game's piece test (see GhostPiece.GhostLayer).
    private static GhostPiece RayToGhost(float maxFromEye, out RaycastHit best)
    {
        best = default;
        Player p = Player.m_localPlayer;
        if (p == null || GameCamera.instance == null || GhostPiece.Mine.Count == 0) return null;
        Vector3 origin = GameCamera.instance.transform.position, dir = GameCamera.instance.transform.forward;
        // Only the ghost layer is hit, triggers included. Hits beyond the 16-slot buffer are
        // dropped.
        int n = Physics.RaycastNonAlloc(origin, dir, Hits, 50f, 1 << GhostPiece.GhostLayer, QueryTriggerInteraction.Collide);
        GhostPiece found = null;
        float best_d = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            GhostPiece g = Hits[i].collider != null ? Hits[i].collider.GetComponentInParent<GhostPiece>() : null;
            if (g == null || !GhostPiece.Mine.Contains(g) || Hits[i].distance >= best_d) continue;
            best_d = Hits[i].distance; best = Hits[i]; found = g;
        }
        // Reach is measured from the eye, not the camera, so a third-person camera distance does
        // not count against it.
        if (found == null || Vector3.Distance(p.GetEyePoint(), best.point) > maxFromEye) return null;
        // Built on first use and kept. Zero means not built yet.
        if (_solidMask == 0)
            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        // A solid surface more than 5 cm nearer than the plan hides it. The tolerance keeps a
        // surface flush with the plan from blocking it.
        if (Physics.Raycast(origin, dir, out RaycastHit s, 50f, _solidMask, QueryTriggerInteraction.Ignore) && s.distance < best_d - 0.05f)
            return null;
        return found;
    }

    private static GhostPiece Aimed(Player p) => RayToGhost(p.m_maxPlaceDistance + 3f, out _);

    private static GhostPiece _hinted;
    private static float _hintAt;

    /// Says, once per plan, what the aimed plan is and what Use will do,
    /// because nothing looks different from any other piece.
    private static void Hint(Player p, GhostPiece g)
    {
        // The same plan is hinted only once. Looking away resets this, so aiming back hints again.
        if (ReferenceEquals(g, _hinted) || g == null) { if (g == null) _hinted = null; return; }
        // Throttled to one hint per 1.5 s. _hinted stays unchanged, so the hint is tried again
        // next tick.
        if (Time.time - _hintAt < 1.5f) return;
        _hinted = g; _hintAt = Time.time;
        Piece piece = g.PieceDef;
        if (piece == null) return;
        string hold = g.Support == GhostPiece.Hold.Nothing ? " Nothing holds it up yet."
            : g.Support == GhostPiece.Hold.Ghosts ? " Build the plans under it first." : "";
        p.Message(MessageHud.MessageType.TopLeft,
            "Plan: " + Localize(piece.m_name) + " (" + GhostBuild.Describe(GhostBuild.Cost(piece)) + "). Use builds it, middle mouse removes it." + hold);
    }

    /// Re-checks the support of at most six plans per call, each one a few
    /// seconds after its last check.
    private static void CheckSupport()
    {
        List<GhostPiece> all = GhostPiece.Mine;
        if (all.Count == 0) return;
        float now = Time.time;
        // At most six checks per call, scanning from the start of the list. The 3–4 s random delay
        // spreads later checks so they do not all fall due at once.
        for (int budget = 6, i = 0; i < all.Count && budget > 0; i++)
            if (all[i] != null && now >= all[i].NextCheck)
            {
                all[i].CheckSupport();
                all[i].NextCheck = now + 3f + UnityEngine.Random.value;
                budget--;
            }
    }

    // ===== confirming =====

    private static ZDOID _confirming = ZDOID.None;
    private static float _confirmAt;

    /// A plain stack: the right quality, not equipped, and no custom data
    /// beyond escrow slot keys.
    private static bool Plain(ItemDrop.ItemData i, int quality) =>
        i.m_quality == quality && !i.m_equipped && i.m_customData.Keys.All(ValheimMMO.Server.EscrowItems.IsSlotKey);

    private static int Plain(Inventory inv, ItemDrop drop) => inv.GetAllItems()
        .Where(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name && Plain(i, drop.m_itemData.m_quality))
        .Sum(i => i.m_stack);

    /// `pulled` stops a second run of the check (the pull-and-rebuild pass):
    /// by then the chests have been emptied into the inventory.
    public static string Confirm(GhostPiece g, bool pulled)
    {
        Player p = Player.m_localPlayer;
        ZDO z = g != null ? g.Zdo : null;
        // "gone" is returned without a message.
        if (p == null || z == null || g.PieceDef == null) return "gone";
        string why = ConfirmProblem(p, g, z, pulled);
        // "pulling" already showed its own message.
        if (why != null && why != "pulling") Say(MessageHud.MessageType.Center, why);
        return why;
    }

    /// Would this plan build right now, and if not, why? Mirrors the real
    /// checks (build station, requirements, support) so the server never
    /// gets a doomed request.
    private static string ConfirmProblem(Player p, GhostPiece g, ZDO z, bool pulled)
    {
        // Blocks a second confirm for 10 s. If no "built" reply arrives, a new confirm is allowed
        // after that.
        if (_confirming == z.m_uid && Time.time - _confirmAt < 10f) return "That is being built.";
        Piece piece = g.PieceDef;
        // A plan never checked is checked now, so the tests below see a real result.
        if (g.Support == GhostPiece.Hold.Unknown) g.CheckSupport();
        if (g.Support == GhostPiece.Hold.Nothing) return "Nothing would hold this up: build what it stands on first.";
        if (g.Support == GhostPiece.Hold.Ghosts) return "Build the planned pieces under it first.";
        // A station in range of either the player or the plan is enough, and the NoWorkbench
        // global key waives it. StationNear checks only the player's position.
        if (piece.m_craftingStation != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position) == null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, g.transform.position) == null)
            return Localize("$msg_missingstation");

        Dictionary<string, int> cost = GhostBuild.Cost(piece);
        Inventory inv = p.GetInventory();
        Dictionary<string, int> missing = new();
        foreach (KeyValuePair<string, int> e in cost)
        {
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(e.Key)?.GetComponent<ItemDrop>();
            // An item name with no prefab counts as none held, so it always shows as missing.
            int have = drop != null ? Plain(inv, drop) : 0;
            if (have < e.Value) missing[e.Key] = e.Value - have;
        }
        if (missing.Count > 0)
        {
            ZDOID want = z.m_uid;   // capture: the confirm click is long gone when the chests arrive
            // PullFor returning true means the pull has started. The callback finds the plan again
            // by its ID because the GhostPiece may be gone by then. It passes pulled = true so
            // that a second shortfall is reported instead of pulling again.
            if (!pulled && Professions.CraftingPlus.PullFor(missing, n =>
                {
                    if (GhostPiece.Mine.FirstOrDefault(x => x != null && x.Zdo != null && x.Zdo.m_uid == want) is GhostPiece again)
                        Confirm(again, true);
                }))
            {
                p.Message(MessageHud.MessageType.TopLeft, "Taking materials from nearby chests...");
                return "pulling";
            }
            return "Needs " + GhostBuild.Describe(cost) + " (missing " + GhostBuild.Describe(missing) + ").";
        }
        Pay(p, z.m_uid, cost);
        return null;
    }

    /// Takes the cost out of the inventory now and puts it in escrow at the
    /// server, which pays for real when the piece goes up. Plain stacks only:
    /// a unique item is not fungible enough to promise away.
    private static void Pay(Player p, ZDOID id, Dictionary<string, int> cost)
    {
        // Before and After bracket every inventory change made for the escrow.
        ValheimMMO.Server.EscrowClient.Before();    // any inventory change -> the server's current items
        Inventory inv = p.GetInventory();
        List<ItemDrop.ItemData> stacks = new();
        foreach (KeyValuePair<string, int> e in cost)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(e.Key);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            int left = e.Value;
            // ToList copies the matching stacks because RemoveItem changes the inventory while the
            // loop runs.
            foreach (ItemDrop.ItemData it in inv.GetAllItems()
                .Where(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name && Plain(i, drop.m_itemData.m_quality)).ToList())
            {
                // Takes from stacks in order until the cost is covered.
                if (left <= 0) break;
                int t = Mathf.Min(left, it.m_stack);
                inv.RemoveItem(it, t);
                left -= t;
            }
            // The clone records only what was really removed. A cost entry that removed nothing
            // adds no stack.
            ItemDrop.ItemData kept = drop.m_itemData.Clone();
            kept.m_stack = e.Value - left;
            kept.m_dropPrefab = prefab;
            if (kept.m_stack > 0) stacks.Add(kept);
        }
        // The escrow ID returned here goes with the confirm, so the server can tie the held items
        // to this plan.
        long escrow = ValheimMMO.Server.EscrowClient.Record(0, stacks);
        Send("confirm", pkg => { pkg.Write(id); pkg.Write(escrow); });
        ValheimMMO.Server.EscrowClient.After();
        _confirming = id; _confirmAt = Time.time;
        p.Message(MessageHud.MessageType.TopLeft, "Building from your plan...");
    }

    public static void Remove(GhostPiece g)
    {
        ZDO z = g != null ? g.Zdo : null;
        if (z == null) return;
        ZDOID id = z.m_uid;
        Send("remove", pkg => pkg.Write(id));
    }

    public static void ClearAll() => Send("clear", null);

    public static void RequestPlace(string prefab, Vector3 at, Quaternion rot) =>
        Send("place", pkg => { pkg.Write(prefab); pkg.Write(at); pkg.Write(rot); });

    // ===== placing a plan from the build menu (patches on the game's own methods) =====

    /// True while the local player's UpdatePlacement runs (gates everything).
    private static bool _inPlacement, _ghostClick, _placedGhost;

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    [HarmonyPrefix]
    private static void Player_UpdatePlacement_Pre(Player __instance)
    {
        // Only the local player's placement counts. Flags are reset on every call.
        _inPlacement = __instance == Player.m_localPlayer;
        _ghostClick = _placedGhost = false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    [HarmonyPostfix]
    private static void Player_UpdatePlacement_Post() => _placedGhost = _ghostClick = _inPlacement = false;

    /// While ghost building is on, or when a real requirement check fails
    /// where automatic planning applies, the check passes so the click plans
    /// the piece, if the piece really can be planned here.
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    [HarmonyPostfix]
    private static void Player_HaveRequirements(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        // _realCheck is set by RealHave, which needs the game's true answer, so the override
        // stands aside for it.
        if (!_inPlacement || _realCheck || mode != Player.RequirementMode.CanBuild || __instance != Player.m_localPlayer || piece == null) return;
        if (!GhostBuild.Enabled.Value || GhostBuild.WhyNotPlannable(piece.gameObject) != null) return;
        if (!StationNear(__instance, piece)) return;
        // Reads as _on || (!__result && AutoPlanHere). Automatic planning only takes over a check
        // that really failed, and the toggle plans even when materials are at hand.
        if (_on || !__result && AutoPlanHere(__instance)) { _ghostClick = true; __result = true; }
    }

    /// The placing itself becomes a place request to the server.
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    [HarmonyPrefix]
    private static bool Player_PlacePiece(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
    {
        // Returning true lets the game place a real piece.
        if (__instance != Player.m_localPlayer || !_inPlacement || (!_on && !_ghostClick) || piece == null || !GhostBuild.Enabled.Value) return true;
        // The flag is set before the plannability check, so a refused click also skips
        // ConsumeResources and RaiseSkill for the rest of this UpdatePlacement.
        _placedGhost = true;
        string why = GhostBuild.WhyNotPlannable(piece.gameObject);
        if (why != null) { Say(MessageHud.MessageType.Center, why); return false; }

        // The prefab's object name is what is sent, and the server looks the prefab up by it.
        RequestPlace(piece.gameObject.name, pos, rot);
        return false;
    }

    /// No materials were taken, and no skill is credited for a build that
    /// did not happen.
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    [HarmonyPrefix]
    private static bool Player_ConsumeResources(Player __instance) => !_placedGhost || __instance != Player.m_localPlayer;

    [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]    // ahead of other mods
    private static bool Player_RaiseSkill(Player __instance) => !_placedGhost || __instance != Player.m_localPlayer;

    /// Aiming counts as aiming at the ghost pieces: Player.Update's own piece
    /// test only tries the pieces nearby, so a player standing on the ground
    /// never gets its ghost. When the camera's ray is on a plan (closer than
    /// whatever the test found), point at that instead.
    [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
    [HarmonyPostfix]
    private static void Player_PieceRayTest(Player __instance, ref bool __result,
        ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface)
    {
        if (__instance != Player.m_localPlayer || GhostPiece.Mine.Count == 0 || GameCamera.instance == null) return;
        if (!Plans(__instance)) return;
        // Reach here is m_maxPlaceDistance, without the extra 3 m that Aimed allows.
        if (RayToGhost(__instance.m_maxPlaceDistance, out RaycastHit g) == null) return;     // RayToGhost already checked LOS
        // A real hit nearer the camera than the plan keeps the game's result.
        if (__result && Vector3.Distance(GameCamera.instance.transform.position, point) <= g.distance) return;
        // Clears the game's hit data so only the plan's point and normal remain.
        point = g.point; normal = g.normal; piece = null; heightmap = null; waterSurface = null;
        __result = true;
    }

    /// The game computes a piece's snap points fresh every call, so appending
    /// the ghost pieces' snap points here is the whole integration: the ghost
    /// preview's own magnet check (Player.FindClosestSnapPoints) then snaps
    /// onto a plan like any other piece.
    [HarmonyPatch(typeof(Piece), nameof(Piece.GetSnapPoints),
        new Type[] { typeof(Vector3), typeof(float), typeof(List<Transform>), typeof(List<Piece>) })]
    [HarmonyPostfix]
    private static void Piece_GetSnapPoints(Vector3 point, float radius, List<Transform> points)
    {
        List<GhostPiece> all = GhostPiece.Mine;
        if (all.Count == 0 || points == null || !Plans(Player.m_localPlayer)) return;
        // The 8 m is added because a plan is tested by its origin, not by its snap points. With
        // radius 2, every plan whose origin is within 10 m (squared distance below 100) adds all
        // its snap points, and the game's magnet check picks among them.
        float r = radius + 8f;
        foreach (GhostPiece g in all)
            if (g != null && (g.transform.position - point).sqrMagnitude < r * r)
                points.AddRange(g.Snaps);
    }

    /// Middle mouse on the aimed plan removes the plan instead of a real piece.
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    [HarmonyPrefix]
    private static bool Player_RemovePiece(Player __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer) return true;
        GhostPiece g = Aimed(__instance);
        if (g == null) return true;
        Remove(g);
        // Skipping the original with a false result means no real piece is removed.
        __result = false;
        return false;
    }

    /// The hammer's repair also builds a plan the cursor is on.
    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    [HarmonyPrefix]
    private static bool Player_Repair(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return true;
        GhostPiece g = Aimed(__instance);
        if (g == null) return true;
        Confirm(g, false);
        return false;
    }

    // ===== commands =====

    private static bool _realCheck;
    private static readonly FieldInfo PlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");    // Player's private m_placementGhost

    /// Could the build be completed right now with what is in inventory?
    private static bool RealHave(Player p, Piece piece)
    {
        _realCheck = true;
        // finally resets the flag even if the check throws. The no-cost cheat counts as having
        // everything.
        try { return p.NoCostCheat() || p.HaveRequirements(piece, Player.RequirementMode.CanBuild); }
        finally { _realCheck = false; }
    }

    /// No nearby workbench means no plan: the build would fail later anyway.
    public static bool StationNear(Player p, Piece piece)
    {
        // Passes when there is no piece, the piece needs no station, NoWorkbench is set, or a
        // station is in range of the player.
        return piece == null || piece.m_craftingStation == null || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
            || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position) != null;
    }

    public static bool Plans(Player p)
    {
        if (p == null || p != Player.m_localPlayer || !GhostBuild.Enabled.Value) return false;
        Piece piece = p.GetSelectedPiece();
        if (piece == null || GhostBuild.WhyNotPlannable(piece.gameObject) != null) return false;
        if (!StationNear(p, piece)) return false;
        if (_on) return true;                      // the explicit toggle plans the piece
        // Automatic planning applies only when the real requirements fail.
        return !RealHave(p, piece) && AutoPlanHere(p);
    }

    /// Automatic mode also waits for GhostBuild.OnlyInWard if that is on.
    private static bool AutoPlanHere(Player p)
    {
        if (!GhostBuild.AutoGhost.Value) return false;
        if (!GhostBuild.OnlyInWard.Value) return true;
        // Uses the placement ghost's position while it is active, otherwise the player's own.
        Vector3 spot = PlacementGhost?.GetValue(p) is GameObject g && g != null && g.activeSelf ? g.transform.position : p.transform.position;
        return Territory.Access.WardAt(spot) && Territory.TerritoryClient.AllowedHere(spot, Territory.WardPerm.Build, out _);
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    [HarmonyPostfix]
    private static void RegisterCommands() => new Terminal.ConsoleCommand("ghost", "[clear|auto] - ghost building: switch it on or off, remove all your planned pieces, or plan automatically without materials",
        args =>
        {
            // No argument, or any word other than clear and auto, switches ghost building on or
            // off.
            string sub = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
            if (sub == "clear") ClearAll();
            else if (sub == "auto") { GhostBuild.AutoGhost.Value = !GhostBuild.AutoGhost.Value; Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Plan without materials: " + (GhostBuild.AutoGhost.Value ? "on" : "off")); }
            else Toggle();
        });
}
