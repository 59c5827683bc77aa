/*
 * Two command dispatchers for a test automation channel. Each takes a command name and JSON
 * arguments and returns false when the name is not one it handles; otherwise it fills `result`
 * with an anonymous object for the caller to serialize and returns true. The guild-hall dispatcher
 * reads the client's hall state, sends hall requests, contributes gold, starts a recall, samples
 * crafting rarity odds, moves the player onto a crafting station's use ring, and reads or seeds
 * the server's hall data. The perks dispatcher reports guild colour, level, ping and ally state as
 * the client and the server see them, and drives the achievement and friendly-fire code with
 * synthetic input. Some commands reject bad input by throwing ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Guilds;
using ValheimMMO.Map;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using Logger = Jotunn.Logger;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// False = not one of ours.
    private static bool TryHandleGuildHall(string cmd, JObject args, out object result)
    {
        // Assigned first so the out parameter is set on the unhandled (false) path as well.
        result = null;

        // Left unassigned because the local function Roll captures these three; C# checks definite
        // assignment where Roll is called, so a case must assign all three before calling it, as
        // hall_odds does.
        float skill;
        bool catalyst;
        int samples;

        /// Drop-probability sketch for the given reduction and station speed.
        /// Catalyst runs lift every second roll below Rare up to Rare.
        Dictionary<string, int> Roll(float reduction, float speed)
        {
            // All five tiers are seeded at zero so that tiers which never roll still appear in the
            // output.
            var counts = new Dictionary<string, int>
            {
                { nameof(Loot.Rarity.Common), 0 }, { nameof(Loot.Rarity.Uncommon), 0 },
                { nameof(Loot.Rarity.Rare), 0 }, { nameof(Loot.Rarity.Epic), 0 },
                { nameof(Loot.Rarity.Legendary), 0 },
            };
            for (int i = 0; i < samples; i++)
            {
                var rarity = Professions.Crafting.RollRarity(skill, reduction, speed);
                // The enum is compared as integers, so "below Rare" means a lower ordinal. With
                // 5000 samples, indices 0, 2, …, 4998 (2500 rolls) are candidates for the lift.
                if (catalyst && i % 2 == 0 && (int)rarity < (int)Loot.Rarity.Rare) rarity = Loot.Rarity.Rare;
                // The cap runs after the catalyst lift, so a lifted roll is still limited by
                // CapCrafted.
                rarity = Professions.Crafting.CapCrafted(rarity);
                var key = rarity.ToString();
                // The TryGetValue fallback still counts a rarity whose name is not one of the five
                // seeded keys.
                counts[key] = (counts.TryGetValue(key, out var n) ? n : 0) + 1;
            }
            return counts;
        }

        switch (cmd)
        {
            case "hall_state":
                {
                    // Only when "refresh" is true is a "hall" request with an empty argument sent;
                    // the snapshot below is then read.
                    if (args["refresh"]?.ToObject<bool?>() ?? false) GuildHallClient.Request("hall", "");
                    var p = Player.m_localPlayer;
                    // Keeps only the newest logN entries of each log: with 40 entries and the
                    // default 15, Skip(25) returns the last 15; with 5 entries, Skip(0) returns
                    // all 5.
                    int logN = args["count"]?.ToObject<int?>() ?? 15;
                    // Player-dependent fields (inHall, near) fall back to false and null when
                    // there is no local player.
                    result = new
                    {
                        state = GuildHallClient.State, version = GuildHallClient.Version,
                        inHall = p != null && GuildHalls.IsInGuildHall(p),
                        near = p != null ? GuildHalls.Describe(GuildHalls.HallAt(p.transform.position, true)) : null,
                        halls = GuildHalls.Halls.Select(GuildHalls.Describe).ToArray(),
                        casting = GuildHallClient.Casting, recallLeft = GuildHallClient.RecallLeft,
                        lastEntered = GuildHallClient.LastHallEntered,
                        log = GuildHallClient.Log.Skip(Math.Max(0, GuildHallClient.Log.Count - logN)).ToArray(),
                        guildLog = GuildClient.Log.Skip(Math.Max(0, GuildClient.Log.Count - logN)).ToArray(),
                        panelOpen = UI.GuildPanel.IsOpen,
                    };
                }
                return true;

            case "hall":
                {
                    // Forwards an arbitrary op and argument, defaulting to op "hall" and an empty
                    // argument.
                    var op = (string)args["op"] ?? "hall";
                    GuildHallClient.Request(op, (string)args["arg"] ?? "");
                    result = new { sent = op };
                }
                return true;

            case "hall_gold":
                {
                    long amount = args["amount"]?.ToObject<long?>() ?? 0;
                    // Gold is read before and after the contribution so the caller can see whether
                    // the local balance changed.
                    long before = Currency.Gold.Get(Me);
                    bool sent = GuildHallClient.ContributeGold(amount);
                    result = new { sent, before, after = Currency.Gold.Get(Me) };
                }
                return true;

            case "hall_recall":
                {
                    // Starts a recall cast, instant only when requested, and returns its error
                    // string alongside the current casting state.
                    string err = GuildHallClient.StartRecall(args["instant"]?.ToObject<bool?>() ?? false);
                    result = new { error = err, casting = GuildHallClient.Casting };
                }
                return true;

            case "hall_odds":
                {
                    var p = Me;
                    // Skill defaults to 100 when not given.
                    skill = args["skill"]?.ToObject<float?>() ?? 100f;
                    GuildHalls.CraftOdds(p, out float r, out float s);
                    // Sample count is clamped to 1..200000: 0 becomes 1 and 1000000 becomes
                    // 200000; the default is 5000.
                    samples = Mathf.Clamp(args["samples"]?.ToObject<int?>() ?? 5000, 1, 200000);
                    catalyst = args["catalyst"]?.ToObject<bool?>() ?? true;
                    var st = p.GetCurrentCraftingStation();
                    // Both distributions use the same skill, sample count and catalyst setting;
                    // the only difference is that the baseline passes zero reduction and zero
                    // speed, and the other passes the player's values from CraftOdds.
                    result = new
                    {
                        station = st != null ? Utils.GetPrefabName(st.gameObject) : null,
                        skill, reduction = r, stationSpeed = s, bestRarity = Loot.Rarity.Epic.ToString(),
                        withoutStation = Roll(0f, 0f), withStation = Roll(r, s),
                    };
                }
                return true;

            case "station_noroof":
                {
                    var go = FindObject(args);
                    // Throws when the resolved object has no CraftingStation anywhere under it.
                    var station = go.GetComponentInChildren<CraftingStation>()
                                  ?? throw new System.ArgumentException("not a crafting station");
                    // Changes only this station instance's roof requirement.
                    station.m_craftRequireRoof = false;
                    result = new { station = station.name };
                }
                return true;

            case "hall_station":
                {
                    // What the player has open, plus the claim and range checks
                    // for the named station.
                    var me = Me;
                    var open = me.GetCurrentCraftingStation();
                    // Without a "zdo" argument no claim check is done, so the player is reported
                    // as an employee with no hall name.
                    bool employee = true; string claimName = null;
                    if (args["zdo"] != null)
                        employee = TerritoryClient.AllowedHere(FindObject(args).transform.position, WardPerm.Stations, out claimName);
                    object assembled = null;
                    if (args["zdo"] != null)
                    {
                        var st = FindObject(args).GetComponentInChildren<CraftingStation>();
                        // If the object has no CraftingStation, "assembled" stays null.
                        if (st != null)
                        {
                            assembled = new
                            {
                                dist = Math.Round(Vector3.Distance(me.transform.position, st.transform.position), 2),
                                useDistance = st.m_useDistance,
                                inUse = st.InUseDistance(me),
                                requireRoof = st.m_craftRequireRoof,
                                requireFire = st.m_craftRequireFire,
                                deltaY = Math.Round(me.transform.position.y - st.transform.position.y, 2),
                                inAttack = me.InAttack(), inDodge = me.InDodge(),
                            };
                        }
                    }
                    // "open" is null when the player has no station open.
                    result = new
                    {
                        open = open != null ? Utils.GetPrefabName(open.gameObject) : null,
                        isEmployee = employee, hall = claimName, panelOpen = InventoryGui.IsVisible(),
                        discount = GuildHalls.WorkshopDiscount(me), assembled,
                    };
                }
                return true;

            case "station_stand":
                {
                    // Plant the player on the use-ring of the named station.
                    var me = Me;
                    var st = FindObject(args).GetComponentInChildren<CraftingStation>()
                             ?? throw new System.ArgumentException("not a crafting station");
                    var xf = st.transform;
                    // Horizontal direction from the station to the player.
                    Vector3 dir = me.transform.position - xf.position; dir.y = 0f;
                    // When the player is within 0.1 units horizontally (squared length under
                    // 0.01), the direction is undefined, so a fixed back vector is used.
                    dir = dir.sqrMagnitude < 0.01f ? Vector3.back : dir.normalized;
                    // Fallback spot 1 unit out; it is kept if no ring candidate below is clear.
                    Vector3 target = xf.position + dir * 1.0f;
                    // Start just inside use range and step in until a clear spot turns up.
                    float start = Mathf.Max(1f, st.m_useDistance);
                    // The player's own colliders are excluded from the overlap test below.
                    var mine = me.GetComponentsInChildren<Collider>();
                    bool landed = false;
                    foreach (float rung in new[] { start - 0.35f, start - 0.6f, start - 0.9f, start - 1.2f })
                    {
                        // Tries the player's side first, then 90° either way, then the far side.
                        foreach (float a in new[] { 0f, 90f, -90f, 180f })
                        {
                            var cand = Quaternion.Euler(0, a, 0) * dir;
                            var p = xf.position + cand * rung;
                            // Raised 0.2 above the higher of the station base and the ground so
                            // the probe starts off the floor.
                            p.y = Mathf.Max(xf.position.y, BalanceArena.Ground(p)) + 0.2f;
                            // Never land the player inside geometry.
                            bool clear = true;
                            // Capsule from 0.5 to 1.5 units up, radius 0.35, on all layers with
                            // triggers ignored; terrain heightmap hits and the player's own
                            // colliders are skipped, and any other hit rejects the spot.
                            foreach (var c in Physics.OverlapCapsule(p + Vector3.up * 0.5f,
                                p + Vector3.up * 1.5f, 0.35f, ~0, QueryTriggerInteraction.Ignore))
                                if (c.GetComponentInParent<Heightmap>() == null && System.Array.IndexOf(mine, c) < 0) { clear = false; break; }
                            if (!clear) continue;
                            // Recomputed without the probe's height; the height is set below for
                            // both this spot and the fallback.
                            target = xf.position + cand * rung;
                            landed = true; break;
                        }
                        if (landed) break;
                    }
                    target.y = Mathf.Max(xf.position.y, BalanceArena.Ground(target)) + 0.2f;
                    // Both are assigned through ref-returning accessors on the player before the
                    // move.
                    TestTeleporting(me) = false; TestTeleportCooldown(me) = 10f;
                    var rb = me.GetComponent<Rigidbody>();
                    // Rigidbody and transform are both set so physics and rendering agree on the
                    // new spot; only a non-kinematic body has its velocity cleared.
                    rb.position = target;
                    if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
                    me.transform.position = target;
                    Vector3 look = xf.position - target;
                    // The look direction is flattened after normalizing, so the player turns only
                    // horizontally to face the station.
                    var to = look.normalized; to.y = 0f; me.SetLookDir(to, 0f);
                    var rot = Quaternion.LookRotation(to);
                    me.transform.rotation = rot;
                    rb.rotation = rot;
                    result = new { pos = new[] { target.x, target.y, target.z } };
                }
                return true;

            case "hall_perks":
                {
                    // Hall perks at a point; defaults to the player's position and
                    // snaps to the ground when only x and z are given.
                    Vector3 at = args["x"] == null ? Me.transform.position
                        : new Vector3((float)args["x"], args["y"]?.ToObject<float?>() ?? 0f, (float)args["z"]);
                    // With x given but y missing, y starts at 0 and is replaced by the ground
                    // height when ZoneSystem exists.
                    if (args["x"] != null && args["y"] == null && ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
                    // Player id comes from "playerId", else the local player, else 0.
                    long pid = args["playerId"]?.ToObject<long?>() ?? (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0);
                    result = new
                    {
                        hall = GuildHalls.Describe(GuildHalls.HallAt(at, true)),
                        smeltSpeed = GuildHalls.SmeltSpeed(at),
                        chestRangeBonus = GuildHalls.ChestRangeBonus(at, pid),
                        inNamedHall = args["name"] != null && GuildHalls.IsInGuildHall((string)args["name"], at),
                    };
                    return true;
                }

            case "hall_server":
                {
                    // The server's view of the halls.
                    string want = (string)args["guild"];
                    // Exact name match; g stays null when "guild" is missing or no guild matches.
                    var g = want != null ? GuildServer.All.FirstOrDefault(x => x.Name == want) : null;
                    bool active = GuildServer.Active;
                    string source = GuildHallDefs.Source;
                    var halls = GuildHallServer.Halls.Select(GuildHalls.Describe).ToArray();
                    string reconcile = GuildHallServer.LastReconcile;
                    var data = g?.Hall;
                    // The viewer defaults to the first member's name; view is null when no guild
                    // was found.
                    var view = g == null ? (object)null : GuildHallServer.View(g, (string)args["viewer"] ?? g.Members.FirstOrDefault()?.Name);
                    result = new { active, source, halls, lastReconcile = reconcile, data, view };
                }
                return true;

            case "hall_fund":
                {
                    // Seed items and gold straight into a guild.
                    var items = new Dictionary<string, int>();
                    // Only an object-valued "items" is read; each value is cast to int.
                    if (args["items"] is JObject itemObj) foreach (var kv in itemObj) items[kv.Key] = (int)kv.Value;
                    // Gold defaults to 0; a non-null error string from Fund is rethrown as
                    // ArgumentException.
                    string err = GuildHallServer.Fund((string)args["guild"], items, args["gold"]?.ToObject<long?>() ?? 0);
                    if (err != null) throw new System.ArgumentException(err);
                    result = new { ok = true };
                }
                return true;

            case "hall_reset_recall":
                // Passes the guild name as given, possibly null.
                GuildHallServer.ResetRecall((string)args["guild"]);
                result = new { ok = true };
                return true;
            default:
                return false;
        }
    }

    /// Returns true if `cmd` was one of ours (result set), false otherwise.
    private static bool TryHandleGuildPerks(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            case "gperk_state":
                {
                    var gd = GuildClient.State;
                    string gN = (string)args["guild"];
                    // The colour lookup runs only when a guild name was passed; its out value is
                    // discarded.
                    string tag = gN != null ? GuildClient.ColourOfGuild(gN, out _) : null;
                    // Guild fields are null when the client has no guild state.
                    result = new
                    {
                        inGuild = gd != null, name = gd?.Name, colour = gd?.Colour,
                        hex = GuildClient.ColourHex, level = gd?.Level,
                        points = gd?.Points, nextAt = gd?.NextAt, achs = gd?.Achs,
                        looks = GuildClient.Looks, looksVersion = GuildClient.LooksVersion,
                        version = GuildClient.Version,
                        chatHex = ChatChannels.ColorOf("guild"),
                        clickedGuild = gN, clickedHex = tag,
                        palette = GuildPerks.Palette.Select(s => new { name = s.Name, hex = s.Hex, effN = s.Eff }).ToArray(),
                        allies = MapOverlayClient.Allies.Select(a => new { name = a.Name, mode = a.Mode, plot = a.PlotZ, at = a.HomeZ }).ToArray(),
                        clickedIsMate = args["player"] != null && GuildClient.IsGuildmate((string)args["player"]),
                        pings = MapWaypoint.Pings.Select(p => new { name = p.From, guild = p.Guild, x = p.Pos.x, z = p.Pos.z }).ToArray(),
                        pingsGot = MapWaypoint.PingsReceived,
                    };
                }
                return true;
            case "gperk_colour":
                // The palette index defaults to 0 and is sent as text, so index 3 is sent as "3".
                GuildClient.Request("colour", ((int?)args["index"] ?? 0).ToString());
                result = new { sent = true };
                return true;
            case "gperk_ping":
                {
                    // Send a map ping at (x, z) without the chat box.
                    var pos = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    result = new { sent = MapWaypoint.SendPing(pos, args["guild"]?.ToObject<bool?>() ?? false) };
                    return true;
                }
            case "gperk_server":
                {
                    // What the server believes.
                    string want = (string)args["guild"];
                    var g = want != null ? GuildServer.All.FirstOrDefault(x => x.Name == want) : null;
                    result = new
                    {
                        found = g != null, colour = g?.Colour,
                        effective = g == null ? -1 : GuildPerks.Effective(g.Colour, g.Name),
                        level = g == null ? 0 : GuildAchievements.LevelOf(g),
                        total = g == null ? 0 : GuildAchievements.TotalPoints(g),
                        points = g?.Prog.Points, quests = g?.Prog.QuestsDone,
                        clears = g?.Prog.DungeonClears, today = g?.Prog.ClearsToday,
                        credited = g?.Prog.Credited.ToDictionary(kv => kv.Key, kv => kv.Value.Count),
                        ff = GuildFriendlyFire.Status(),
                        ping = MapPingServer.State(),
                        ally = MapOverlayServer.State(),
                    };
                    return true;
                }
            case "gperk_dungeon":
                {
                    // Feed the dungeon-clear detector synthetic names.
                    var names = (JArray)args["names"];
                    // Each token in "names" is converted to a string before the clear is reported.
                    GuildAchievements.OnDungeonCleared(names.Select(t => (string)t).ToList());
                    result = new { ok = true };
                    return true;
                }
            case "gperk_quest":
                // Records a quest completion for the named guild, passing 0 as the second
                // argument.
                GuildAchievements.OnGuildQuestDone((string)args["guild"], 0);
                result = new { ok = true };
                return true;
            case "gperk_tick":
                // Run the achievement pass now.
                GuildAchievements.RunNow();
                result = new { ok = true };
                return true;
            case "gperk_ff":
                {
                    // Either name may be null when its argument is missing; both checks receive
                    // the pair as given.
                    string a = (string)args["attacker"], v = (string)args["victim"];
                    result = new
                    {
                        wouldBlock = GuildFriendlyFire.WouldBlock(a, v),
                        sameGuild = GuildFriendlyFire.SameGuild(a, v),
                    };
                }
                return true;
            default:
                return false;
        }
    }
}
