/*
 * Serves automation test commands for blueprints and for boss and leader checks, each dispatcher
 * matching a command string and returning true with an anonymous result object, or false so the
 * caller can try another handler. The blueprint commands report client, preview, panel and server
 * state, and drive saving, copying, placing and viewing. They also send raw payloads and build or
 * rewrite blueprint items with arbitrary tags. The boss commands report a creature's state, toggle
 * a leader's moves, and arm a watch that TickBossChecks polls through the shared fields
 * _watchedLeader, _leaderCalled and LeaderExtras. A Harmony prefix records the largest hit the
 * local player takes while a sim runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Progression;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.Humans;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Leaves result null and returns false for any command it does not know, so an unmatched
        /// command falls through to the next handler.
        /// </summary>
        private static bool TryHandleBlueprints(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "bp_state":
                    // The log keeps only the last 8 messages, and Math.Max stops the skip count
                    // going negative: with 3 messages it skips 0 and returns all 3, with 20 it
                    // skips 12. Ghosts that are null or have no ZDO are dropped, and their
                    // positions are rounded to 2 decimals.
                    result = new { on = Building.Blueprints.Enabled.Value,
                        carried =
                            Building.BlueprintClient.Carried(Me).Select(i => (object)BlueprintItem(i))
                                .ToArray(),
                        log = Building.BlueprintClient.Messages.Skip(Math.Max(0,
                            Building.BlueprintClient.Messages.Count - 8)).ToArray(),
                        mine = Building.BlueprintClient.MineState, last = Building.BlueprintClient.LastPlaced,
                        placing = Building.BlueprintClient.Placing,
                        valid = Building.BlueprintClient.Valid,
                        problem = Building.BlueprintClient.Problem,
                        panelOpen = UI.BlueprintPanel.IsOpen,
                        estimate = UI.BlueprintPanel.Estimate,
                        hoverShown = Building.BlueprintPreview.HoverShown,
                        hoverId = Building.BlueprintPreview.HoverId,
                        renders = Building.BlueprintPreview.Renders,
                        ghosts = Building.GhostPiece.Mine
                            .Where(g => g != null && g.Zdo != null)
                            .Select(g => new { id = IdText(g.Zdo.m_uid),
                                prefab = g.PiecePrefab != null ? g.PiecePrefab.name : null,
                                bp = g.Zdo.GetString("mmo_ghost_bp", ""),
                                x = Math.Round(g.transform.position.x, 2),
                                y = Math.Round(g.transform.position.y, 2),
                                z = Math.Round(g.transform.position.z, 2) }).ToArray() };
                    return true;
                case "bp_save":
                    // Missing arguments cast to null and fall back to a name of "Test hut" and a
                    // 10 by 10 by 8 box (width, depth, height).
                    string sName = (string)args["name"] ?? "Test hut";
                    float sX = (float?)args["w"] ?? 10f, sZ = (float?)args["d"] ?? 10f,
                        sH = (float?)args["h"] ?? 8f;
                    result = new { ok = Building.BlueprintClient.Save(sName, sX, sZ, sH) };
                    return true;
                case "bp_mine":
                    Building.BlueprintClient.RefreshMine();
                    result = new { refreshed = true };
                    return true;
                case "bp_copy":
                    result = new { ok = Building.BlueprintClient.Copy((string)args["id"]) };
                    return true;
                case "bp_place":
                    ItemDrop.ItemData pItem = BlueprintArg(args);
                    UnityEngine.Quaternion pRot;
                    // The position comes from InFront, and the yaw is read separately, defaulting
                    // to 0 when absent.
                    UnityEngine.Vector3 pAt = InFront(args, out pRot);
                    float pYaw = (float?)args["yaw"] ?? 0f;
                    // The chosen position is echoed back so the caller can locate the placement.
                    result = new { ok = Building.BlueprintClient.Place(pItem, pAt, pYaw), x = pAt.x, y = pAt.y, z = pAt.z };
                    return true;
                case "bp_begin":           // start "use it" without needing bag access
                    // Placing is read after Begin, so the result shows whether placement mode
                    // actually started.
                    Building.BlueprintClient.Begin(BlueprintArg(args));
                    result = new { placing = Building.BlueprintClient.Placing };
                    return true;
                case "bp_cancel":
                    Building.BlueprintClient.Cancel(false);
                    result = new { placing = Building.BlueprintClient.Placing };
                    return true;
                case "bp_preview":         // the hover picture state for one id
                    string pvId = (string)args["id"];
                    // Want may return null, and every field below is guarded: with no view, want
                    // is false, total and got are 0, and prefabs and box are null.
                    Building.BlueprintView pvWant = Building.BlueprintPreview.Want(pvId);
                    result = new { id = pvId, want = pvWant != null,
                        refusal = Building.BlueprintPreview.RefusalOf(pvId),
                        name = pvWant != null ? pvWant.Name : null,
                        total = pvWant != null ? pvWant.Count : 0, got = pvWant?.List.Count ?? 0,
                        prefabs = pvWant == null ? null : pvWant.List.Select(p => p.Prefab).Distinct().ToArray(),
                        box = pvWant == null ? null : new[] { pvWant.X, pvWant.Y, pvWant.Z } };
                    return true;
                case "bp_picture":         // the rendered picture: ready + size (never the pixels)
                    RenderTexture pic = Building.BlueprintPreview.Picture((string)args["id"]);
                    // have is true only when a texture exists and IsCreated reports it allocated;
                    // width and height fall back to 0 otherwise.
                    result = new { have = pic != null && pic.IsCreated(),
                        w = pic != null ? pic.width : 0, h = pic != null ? pic.height : 0,
                        renders = Building.BlueprintPreview.Renders };
                    return true;
                case "bp_view":            // state of the 3D view, or open/close/turn it
                    bool? bvOff = (bool?)args["close"];
                    // close set to true closes the view and returns at once, ignoring id and yaw.
                    if (bvOff == true)
                    {
                        UI.BlueprintPanel.CloseView();
                        result = new { open = false };
                        return true;
                    }
                    // The view is opened before CurrentView is read, so a view opened by this call
                    // is the one whose yaw is set and whose state is reported.
                    if (args["id"] != null) UI.BlueprintPanel.View((string)args["id"]);
                    Building.BlueprintPreview.Viewer bvNow = UI.BlueprintPanel.CurrentView;
                    if (bvNow != null && args["yaw"] != null) bvNow.Yaw = (float)args["yaw"];
                    result = new { viewOpen = UI.BlueprintPanel.ViewOpen,
                        ready = bvNow != null && bvNow.Ready,
                        hasTex = bvNow != null && bvNow.Texture != null && bvNow.Texture.IsCreated(),
                        yaw = bvNow != null ? bvNow.Yaw : 0f, renders = Building.BlueprintPreview.Renders };
                    return true;
                case "bp_panel":           // open / close / state of the blueprints panel
                    bool? bpOff = (bool?)args["close"];
                    // Only close set to true closes the panel; a missing or false value opens it.
                    if (bpOff == true) UI.BlueprintPanel.Close(); else UI.BlueprintPanel.Open();
                    result = new { open = UI.BlueprintPanel.IsOpen };
                    return true;
                case "bp_raw":             // a raw blueprint verb with a raw payload
                    // The op defaults to "place" and the payload to an empty object, but sent
                    // echoes the op argument itself, so it is null when the op was defaulted.
                    Building.BlueprintClient.Raw((string)args["op"] ?? "place",
                        args["args"] as JObject ?? new JObject());
                    result = new { sent = (string)args["op"] };
                    return true;
                case "bp_raw_place":       // place with a tampered/overridden payload
                    ItemDrop.ItemData bpRaw = BlueprintArg(args);
                    UnityEngine.Quaternion bpRotR;
                    UnityEngine.Vector3 bpAtR = InFront(args, out bpRotR);
                    // The payload carries the packed item key, the position from InFront, and yaw
                    // and gen fixed at 0.
                    Building.BlueprintClient.Raw("place", JObject.FromObject(new {
                        key = Social.StoredItem.Pack(bpRaw), x = bpAtR.x, y = bpAtR.y, z = bpAtR.z,
                        yaw = 0f, gen = 0L }));
                    result = new { sent = true };
                    return true;
                case "bp_forge":           // mint a blueprint item out of thin air, with whatever tags
                    // Throws when the item cannot be created, so no half-built item reaches the
                    // inventory.
                    ItemDrop.ItemData bpForge = ItemCodec.NewItem("MMO_Blueprint", 1, 1);
                    if (bpForge == null) throw new InvalidOperationException("no blueprint item");
                    // Each tag takes its argument when given, otherwise a fixed placeholder, and
                    // the display name is always "Forged".
                    bpForge.m_customData["ValheimMMO.Blueprint"] = (string)args["id"] ?? "bpforged000000";
                    bpForge.m_customData["ValheimMMO.BlueprintCopy"] = (string)args["copy"] ?? "cforged000000";
                    bpForge.m_customData["ValheimMMO.BlueprintSig"] = (string)args["sig"]
                        ?? "0123456789abcdef0123456789abcdef";
                    bpForge.m_customData["ValheimMMO.BlueprintName"] =
                        "Forged";
                    // Throws when the inventory refuses the item instead of reporting a result for
                    // an item the player does not hold.
                    if (!Me.GetInventory().AddItem(bpForge)) throw new InvalidOperationException("bags full");
                    result = BlueprintItem(bpForge);
                    return true;
                case "bp_tamper":          // rewrite a tag on a held item
                    ItemDrop.ItemData bpHeld = BlueprintArg(args);
                    string tk = (string)args["key"] ?? "id";
                    // Maps the shorthands "id", "copy" and "sig" to their tag keys, and uses any
                    // other key verbatim, so a full key such as "ValheimMMO.BlueprintName" can be
                    // rewritten too. A missing value writes an empty string.
                    string tag = tk == "id" ? "ValheimMMO.Blueprint"
                        : tk == "copy" ? "ValheimMMO.BlueprintCopy"
                        : tk == "sig" ? "ValheimMMO.BlueprintSig" : tk;
                    bpHeld.m_customData[tag] = (string)args["value"] ?? "";
                    result = BlueprintItem(bpHeld);
                    return true;
                case "bp_forget":     // drop one recipe from the "character" so it can be re-learnt
                    // The null-conditional lookup makes an unknown prefab and a prefab without a
                    // Piece both end in the same ArgumentException.
                    Piece forgetPiece = ZNetScene.instance.GetPrefab((string)args["prefab"])
                        ?.GetComponent<Piece>();
                    if (forgetPiece == null) throw new ArgumentException("no such piece");
                    Piece fp = forgetPiece;
                    // Reads the player's known-materials set by reflection and changes that set in
                    // place.
                    HashSet<string> mats = Traverse.Create(Me).Field("m_knownMaterial").GetValue<HashSet<string>>();
                    // What the piece costs.
                    bool learnToo = (bool?)args["learn"] == true;
                    foreach (Piece.Requirement r in fp.m_resources)
                        if (r?.m_resItem != null)
                        {
                            if (learnToo) mats.Add(r.m_resItem.m_itemData.m_shared.m_name);
                            else mats.Remove(r.m_resItem.m_itemData.m_shared.m_name);
                        }
                    if (learnToo) KnownRecipes.Add(forgetPiece.m_name);
                    else KnownRecipes.Remove(forgetPiece.m_name);
                    // Called after both sets change so the altered character is marked for saving.
                    CharacterClient.MarkChanged();
                    // recipe is read after the change, confirming whether the piece is now known.
                    result = new { prefab = forgetPiece.m_name,
                        recipe = Me.IsRecipeKnown(forgetPiece.m_name) };
                    return true;
                case "bp_drop":
                    ItemDrop.ItemData bpDrop = BlueprintArg(args);
                    // The removal result is not checked, so removed is reported as true
                    // regardless.
                    Me.GetInventory().RemoveItem(bpDrop);
                    result = new { removed = true };
                    return true;
                case "bp_server":          // the store, as the service would describe it
                    string bpUser = (string)args["id"];
                    Building.BlueprintStore bpStore = Building.BlueprintServer.Store;
                    // n counts every stored blueprint, while list skips deleted ones except those
                    // whose Maker equals the given id, and keeps at most 30. The log keeps its
                    // last 25 entries.
                    result = new { active = Building.BlueprintServer.Active,
                        n = bpStore != null ? bpStore.Blueprints.Count : 0,
                        list = bpStore != null ? bpStore.Blueprints
                            .Where(b => !b.Deleted || b.Maker == bpUser).Take(30).Select(b => new {
                                id = b.Id, name = b.Name, maker = b.Maker, pieces = b.Pieces.Count,
                                prefabs = Building.Blueprints.UnpackAll(b.Pieces)
                                    .Select(p => p.Prefab).Distinct().ToArray(),
                                deleted = b.Deleted,
                                copies = b.Copies.Select(c => new { id = c.Serial, state = c.State,
                                    bound = c.BoundTo, used = c.UsedBy }).ToArray()
                            }).ToArray() : null,
                        log = Building.BlueprintServer.Log.Skip(Math.Max(0,
                            Building.BlueprintServer.Log.Count - 25)).ToArray() };
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Returns false for unknown commands, the same contract as the blueprint handler.
        /// </summary>
        private static bool TryHandleBossChecks(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "boss_state":       // health, phase, evades, aggro — and the sim result
                    // FindCreature also yields the index that Describe uses to label the creature.
                    Character bsChar = FindCreature(args, out int bsIdx);
                    BaseAI bsAi = bsChar.GetBaseAI();
                    result = new { cast = Describe(bsIdx, bsChar),
                        prefab = Utils.GetPrefabName(bsChar.gameObject),
                        dead = bsChar.IsDead(),
                        health = Math.Round(bsChar.GetHealthPercentage() * 100f, 1),
                        phase = MobLevels.BossPhase(bsChar),
                        evades = BossEvades(bsChar),
                        aggro = bsAi != null && bsAi.IsAlerted(),
                        sim = SimResult() };
                    return true;
                case "leader_moves":     // turn the nearest leader's moves on or off
                    LeaderMoves leader = NearestLeader(args);
                    // Fails loudly when no leader is found, instead of returning an empty result.
                    if (leader == null) throw new InvalidOperationException("no leader near");
                    // The state changes only when on is given; without it the command only
                    // reports.
                    if (args["on"] != null) leader.enabled = (bool)args["on"];
                    result = new { on = leader.enabled, leader = leader.Describe() };
                    return true;
                case "leader_call_watch": // watch the nearest leader for its callout
                    LeaderMoves calltest = NearestLeader(args);
                    bool? callOff = (bool?)args["on"];
                    // Turning the watch off, or finding no leader, clears the watch and destroys
                    // every spawned extra. The list is copied first because it is cleared after
                    // the loop, and null entries are skipped. Ownership is claimed before each
                    // destroy when the object's network view is valid.
                    if (callOff == false || calltest == null)
                    {
                        _watchedLeader = null;
                        foreach (Character bg in LeaderExtras.ToList())
                        {
                            if (bg == null) continue;
                            ZNetView gbg = bg.GetComponent<ZNetView>();
                            if (gbg != null && gbg.IsValid()) gbg.ClaimOwnership();
                            ZNetScene.instance.Destroy(bg.gameObject);
                        }
                        LeaderExtras.Clear();
                        result = new { on = false };
                        return true;
                    }
                    // Resetting _leaderCalled lets TickBossChecks respond to this leader's callout
                    // again.
                    _watchedLeader = calltest.GetComponent<Character>();
                    _leaderCalled = false;
                    result = new { on = true, watching = _watchedLeader.m_name };
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Returns 0 for a null character or one with no ledger entry.
        /// </summary>
        internal static int BossEvades(Character c) =>
            c == null ? 0 : DamageLedger.Get(c)?.Evades ?? 0;

        /// <summary>
        /// Does nothing until a leader is watched and its callout has not yet been handled, and
        /// drops the watch when the leader dies. It proceeds only when the leader's ZDO int
        /// "ValheimMMO.LeaderCalled" is exactly 1.
        /// </summary>
        public static void TickBossChecks()
        {
            Character leader = _watchedLeader;
            if (leader == null || _leaderCalled) return;
            if (leader.IsDead()) { _watchedLeader = null; return; }
            ZNetView gv = leader.GetComponent<ZNetView>();
            if (gv == null || !gv.IsValid() || gv.GetZDO().GetInt("ValheimMMO.LeaderCalled", 0) != 1) return;
            // Set before the spawn checks, so the response happens at most once per watch even
            // when the band or prefab is missing.
            _leaderCalled = true;
            // The callout reached it — two warriors of its band spawn around it, alerted.
            HumanEnemy human = leader.GetComponent<HumanEnemy>();
            if (human == null || human.Band == null || ZNetScene.instance == null) return;
            GameObject kprefab = ZNetScene.instance.GetPrefab(HumanRoster.PrefabName(human.Band, Archetype.Warrior));
            if (kprefab == null) return;
            for (int i = 0; i < 2; i++)
            {
                // The two warriors stand on opposite sides, at 60 and 240 degrees, 12 units out.
                // For i = 0 the offset is cos 60 × 12 = 6 on x and sin 60 × 12 ≈ 10.39 on z.
                float ang = (i == 0 ? 60f : 240f) * Mathf.Deg2Rad;
                Vector3 at = leader.transform.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 12f;
                // Each spawn point is lifted 0.3 above the ground height found there.
                at.y = BalanceArena.Ground(at) + 0.3f;
                Character kid = BanditCamps.SpawnHuman(kprefab, at, -1);
                // A failed spawn is skipped, so fewer than two extras can appear.
                if (kid == null) continue;
                kid.GetBaseAI()?.Alert();
                // Tracking the extras lets the watch command destroy them when it is turned off.
                LeaderExtras.Add(kid);
            }
        }


        /// <summary>Record the biggest hit the local player takes while a sim is running.</summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage"), HarmonyPrefix, HarmonyPriority(800)]
        private static void Character_ApplyDamage_PeakHit(Character __instance, HitData hit)
        {
            // Records nothing when no sim exists, when the sim already has a result, or when the
            // hit lands on anyone other than the local player.
            if (_sim == null || _sim.Result != null || __instance == null) return;
            if (__instance != Player.m_localPlayer) return;
            // The hit is scaled by the local damage-taken rate and only a larger value replaces
            // the peak: a hit of 40 at rate 0.5 counts as 20, which replaces a peak of 15.
            _sim.PeakHit = Mathf.Max(_sim.PeakHit, hit.GetTotalDamage() * Game.m_localDamgeTakenRate);
        }
    }
}
