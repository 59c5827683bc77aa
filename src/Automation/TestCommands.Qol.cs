/*
 * Test-automation helpers that turn game and mod state into anonymous objects for a command
 * handler. They cover puzzle placement reports with collider overlap checks, a combat and
 * durability probe, position helpers for two-seat sims, kill outcome records, and a dispatcher for
 * client quality-of-life commands. TryHandleQol matches the command string, reads its JObject
 * arguments and calls into QuickWins, InventoryExt and related classes, usually returning their
 * state after the change. PuzzleInfo calls Overlaps only when a built root exists, which only
 * happens when it runs with client set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Pvp;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // Content presence + world placement + pieces.
        private static object PuzzleInfo(Puzzles.PuzzleDef d, bool client)
        {
            var p = Puzzles.PuzzleWorld.Get(d.id);
            // With no placement record, only the definition's id and name are reported.
            if (p == null) return new { id = d.id, name = d.name, placed = false };
            // A failed placement or one without start and finish returns here, before the Start
            // and Finish members are read below.
            if (!p.Ok || p.Start == null || p.Finish == null)
                return new { id = d.id, name = d.name, zone = d.zone, placed = false, ok = false, error = p.Error };

            string[] checks = Puzzles.PuzzleWorld.Validate(p).ToArray();
            // On the server the root stays null, so builtChildren reports -1 and overlaps stays
            // null.
            var root = client ? Puzzles.PuzzleBuilder.RootOf(d.id) : null;
            // climb is the finish top minus the start top. Spacing pairs each element with the
            // next, so four elements give three entries, each with a gap and a rise rounded to two
            // decimals.
            return new {
                id = d.id, name = d.name, zone = d.zone, difficulty = d.difficulty, timeLimit = d.timeLimit,
                placed = p.Ok, ok = p.Ok, error = p.Error, checks,
                anchor = Pos(p.Anchor), heading = p.Heading, radius = Math.Round(p.Radius, 1), missing = p.Missing.ToArray(),
                biome = WorldGenerator.instance.GetBiome(p.Anchor.x, p.Anchor.z).ToString(), wantBiome = d.biome,
                elements = p.Elements.Count, stops = p.Stops.Select(s => s.Def.id).ToArray(),
                start = Pos(p.Start.Stand), finish = Pos(p.Finish.Stand), climb = Math.Round(p.Finish.Top - p.Start.Top, 2),
                reward = new { copper = d.reward.copper, item = d.reward.item },
                spacing = p.Elements.Zip(p.Elements.Skip(1), (a, b) => new { @from = a.Def.id, to = b.Def.id,
                    gap = Math.Round(a.GapTo(b), 2), rise = Math.Round(b.Top - a.Top, 2) }).ToArray(),
                builtChildren = root != null ? root.transform.childCount : -1,
                spawned = client ? Puzzles.PuzzleBuilder.SpawnCount(d.id) : -1,
                overlaps = root != null ? Overlaps(p, root) : null,
                supports = client && Puzzles.PuzzleBuilder.SupportsOf(d.id) is var sup && sup != null
                    ? sup.Select(kv => new { id = kv.Key, @from = Math.Round(kv.Value[0], 2), to = Math.Round(kv.Value[1], 2) }).ToArray() : null
            };
        }

        private static object ThrowProbe()
        {
            // reason is filled by InCombat through its out parameter and reported next to the
            // flag.
            bool inCombat = QuickWins.Hearthstone.InCombat(Me, out string reason);
            return new {
                hp = Me.GetHealth(),
                at = Pos(Me.transform.position),
                combat = inCombat,
                reason,
                equipped = Me.GetInventory().GetAllItems().Where(i => i.m_equipped).Sum(i => i.m_durability)
            };
        }

        // Which colliders a build would clip: anything outside the build and outside any character. Children of the
        // root are our own pieces; terrain hits are counted, everything else is listed by name.
        private static object Overlaps(Puzzles.Placed p, GameObject root)
        {
            // n counts only terrain hits, while hit collects every foreign collider.
            int n = 0; var hit = new List<string>();
            foreach (var el in p.Elements)
            {
                // The half-extents are half the element's footprint less a 0.05 margin, with a
                // floor of 0.1. For example, a 2 m wide element gives 0.95, and the height is
                // fixed at 0.8.
                var size = new Vector3(Math.Max(.1f, (el.MaxX - el.MinX) * .5f - .05f), .8f, Math.Max(.1f, (el.MaxZ - el.MinZ) * .5f - 0.05f));
                // The box is centred 1.1 above the element top, so it spans top+0.3 to top+1.9. It
                // tests every layer (~0) and skips trigger colliders.
                foreach (var c in Physics.OverlapBox(new Vector3(el.Center.x, el.Top + 1.1f, el.Center.y), size, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Colliders under the build root are the puzzle's own pieces.
                    if (c == null || c.transform.IsChildOf(root.transform)) continue;
                    // Anything inside a Character is ignored, so players and creatures standing on
                    // the course don't count.
                    if (c.GetComponentInParent<Character>() != null) continue;
                    // Terrain is counted and named once per element that it touches.
                    if (c.GetComponentInParent<Heightmap>() != null) { n++; hit.Add($"(terrain)@{el.Def.id}"); continue; }
                    hit.Add($"{c.transform.root.name}@{el.Def.id}");
                }
            }
            // Names are de-duplicated and capped at twelve; count still includes every terrain
            // hit.
            return new { count = n, names = hit.Distinct().Take(12).ToArray() };
        }

        // Second character for the sims we cannot drive from the client; falls back to ourselves when alone.
        private static Player OtherPlayer(Player me) => Player.GetAllPlayers().FirstOrDefault(x => x != me) ?? me;
        // Position of a named character, for the sims that set the other seat's spot. Falls back to the first PvP
        // zone's centre, or the origin when there is none.
        private static Vector3 SimPos(JObject args, string prefix, string name)
        {
            // Explicit coordinates in args win, read as prefix+"x" and prefix+"z" at a fixed
            // height of 30.
            if (args[prefix + "x"] != null) return new Vector3((float)args[prefix + "x"], 30f, (float)args[prefix + "z"]);
            // Otherwise the position comes from PvpServer when it has seen the name, falling back
            // as described above.
            return PvpServer.PositionOf(name, out var seen) ? seen
                : (PvpZones.All.FirstOrDefault()?.Center ?? Vector3.zero);
        }
        /// <summary>
        /// Awards and Notes are copied into a new dictionary and array for the result.
        /// </summary>
        private static object Outcome(HonorableKills.Outcome o) => new {
            o.Killer, o.Victim, reason = o.Reason, where = o.Where, baseAward = o.Base,
            awards = o.Awards.ToDictionary(kv => kv.Key, kv => kv.Value), notes = o.Notes.ToArray() };

        // Client quality-of-life probes: first-person + FOV, lockable slots, hover readout, inventory mouse,
        // chest peek, client performance and graphics settings.
        private static bool TryHandleQol(string cmd, JObject args, out object result)
        {
            // result stays null for commands this switch doesn't handle.
            result = null;
            switch (cmd)
            {
                case "fp_state": result = QuickWins.FirstPerson.State(); return true;
                case "fp_set":
                    // The FOV is written before the toggle, so the returned state already shows
                    // it.
                    if (args["fov"] != null) QuickWins.FirstPerson.Fov.Value = (float)args["fov"];
                    result = new { now = QuickWins.FirstPerson.Toggle((bool?)args["on"]), state = QuickWins.FirstPerson.State() };
                    return true;
                case "inv_mouse_state": result = InventoryExt.InventoryMouse.State(); return true;
                case "inv_mouse_pickup_half":
                    { InventoryExt.InventoryMouse.PickUp(InventoryGui.instance, InventoryGui.instance.m_playerGrid, Me.GetInventory().GetItemAt((int)args["x"], (int)args["y"]));
                      result = InventoryExt.InventoryMouse.State(); return true; }
                case "qol_lock":
                    { var it = Me.GetInventory().GetItemAt((int)args["x"], (int)args["y"]);
                      if (it == null) { result = new { error = "no item there" }; }
                      // With "lock" given the call is idempotent; without it, the lock toggles.
                      else { var want = (bool?)args["lock"] ?? !QuickWins.SlotLocks.IsLocked(it);
                             // The lock is toggled only when the slot's custom-data key disagrees
                             // with the wanted state.
                             if (want != it.m_customData.ContainsKey("ValheimMMO.SlotLock")) QuickWins.SlotLocks.Toggle(it);
                             result = new { locked = it.m_customData.ContainsKey("ValheimMMO.SlotLock"), state = QuickWins.SlotLocks.State(Me) }; }
                      return true; }
                case "qol_lock_state": result = QuickWins.SlotLocks.State(Me); return true;
                case "hover_info": result = QuickWins.HoverInfo.State(Me); return true;
                case "inv_mouse_place_one":
                    { var grid = ((bool?)args["chest"] ?? false) ? (HarmonyLib.Traverse.Create(InventoryGui.instance).Field("m_containerGrid").GetValue<InventoryGrid>()) : InventoryGui.instance.m_playerGrid;
                      bool ok2 = InventoryExt.InventoryMouse.PlaceOne(InventoryGui.instance, grid, new Vector2i((int)args["x"], (int)args["y"]), Player.m_localPlayer);
                      result = new { placed = ok2, state = InventoryExt.InventoryMouse.State() }; return true; }
                case "inv_mouse_gather": result = new { sent = InventoryExt.InventoryMouse.Gather(InventoryGui.instance, Player.m_localPlayer), state = InventoryExt.InventoryMouse.State() }; return true;
                case "chest_peek":
                    { Container best = null; float d = (float?)args["near"] ?? 6f;
                      foreach (var c in Professions.CraftingPlus.Loaded) { float dd = Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position); if (dd < d) { d = dd; best = c; } }
                      // Both hidden and text are null when no container lies within range.
                      result = new { found = best != null, hidden = best != null ? InventoryExt.ChestPeek.Hidden(best, Player.m_localPlayer) : null, text = best != null ? InventoryExt.ChestPeek.Text(best) : null };
                      return true; }
                case "perf_client":
                    // Stats are reset only when reset is explicitly true; a missing or false value
                    // leaves them alone.
                    if ((bool?)args["reset"] == true) QuickWins.ClientPerf.ResetStats();
                    result = QuickWins.ClientPerf.State(); return true;
                case "gfx_state": result = QuickWins.GraphicsPlus.State(); return true;
                case "gfx_set":
                    // ok is whatever Set returns for the given setting name and value.
                    result = new { ok = QuickWins.GraphicsPlus.Set((string)args["name"], (float)args["value"]), state = QuickWins.GraphicsPlus.State() };
                    return true;
                case "qol_state":
                    result = new { qol = QuickWins.ClientQol.State(), deathDrops = Loot.DeathSpotDrops.Dropped }; return true;
            }
            // Any other command falls through with false and a null result.
            return false;
        }
    }
}
