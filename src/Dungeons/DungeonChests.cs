using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Dungeons;

/// <summary>
/// Chests, keys and doors — d5. The whole trick is that a chest for a party CANNOT be a chest:
/// Valheim gives whoever loots a container everything in it, and two containers would be two
/// bodies to find. So the server hands out LOOSE ITEMS at the chest's position, which is what it
/// already does for everything else in a run, and the chest itself stays shut and sealed with a
/// cyan glow until someone in the group opens it.
///
/// Who gets the share: everyone standing inside this run when the chest is opened, minus anyone
/// who already shared it this reset. Everyone present is saved to the chest's lockout either way,
/// so a group opening every chest pays one share a day per member.
///
/// Presence is LastInside within the last minute, so someone who has left the run does not share.
///
/// The roll is DungeonChestRules.Plan: coins, gear, consumables and a chance at a signature item.
/// Each gear piece mostly follows a sharer's class through ItemRoles.RoleOfClass. Dungeon copper
/// is paid as f(level) (LevelSync.RewardCopper).
///
/// Chest ids are strings (not numbers) so deleting one can never shift the ids a saved Lockouts
/// row points at.
/// </summary>
public static class DungeonChests
{
    public const string OpenRpc = "ValheimMMO_D5ChestOpen"; // string dungeonId, string chestId

    // ---------------------------------------------------------- server state

    /// <summary>Per-run chest/key state, held on the run and forgotten with it.</summary>
    public sealed class RunState
    {
        public readonly HashSet<string> Opened = new(); // chest ids
        public readonly HashSet<string> Keys = new(); // key ids found by anyone
        public readonly HashSet<string> Cleared = new(); // pack ids won by anyone
    }

    private static readonly Dictionary<int, RunState> ByRun = new();

    public static RunState Of(DungeonServer.Run run)
    {
        if (run == null) return null;
        // State is created on first ask and lives until Forget. It is null only for a null run.
        return ByRun.TryGetValue(run.Id, out var s) ? s : ByRun[run.Id] = new RunState();
    }

    public static void Forget(DungeonServer.Run run)
    {
        if (run != null) ByRun.Remove(run.Id);
        // Reset shuts the copy's doors to match its now-fresh chests.
        CloseDoors(run?.Host);
    }

    /// <summary>
    /// A fresh layout and fresh state behind doors that are still open would let a returning
    /// party walk into the new boss.
    /// </summary>
    public static void CloseDoors(DungeonServer.Host h)
    {
        if (h?.Built == null) return;
        foreach (var d in h.Def.doors ?? new List<DungeonDoorDef>())
            RaidGeometry.SetGate(h.Built.Layout.id, h.Index, d.id, closed: true);
    }

    /// <summary>
    /// The who-opened-what diary. Server-local, reset on restart —
    /// it explains decisions players asked about, it is not history.
    /// </summary>
    public static int Opens, Refused;
    /// <summary>
    /// The plan's per-member coins before level scaling.
    /// </summary>
    public static long LastCoins;
    public static readonly List<string> Log = new();
    /// <summary>What the last opening handed out — for the GM page to prove what the game did.</summary>
    public static readonly List<string> LastLoot = new();
    private static void Note(string line)
    {
        Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
        // Keeps at most 80 lines, dropping the oldest first.
        if (Log.Count > 80) Log.RemoveAt(0);
    }

    public static void RegisterServerRpcs(ZRoutedRpc rpc)
    {
        // The parameter order must match AskOpen: dungeon id, then chest id.
        rpc.Register<string, string>(OpenRpc, RPC_Open);
    }

    /// <summary>World spot of a chest in a copy: the room's local position plus the chest's offset.</summary>
    public static Vector3 WorldOf(VaultLayout l, int copy, DungeonChestDef c)
    {
        // An unknown room gives Vector3.zero. For example, room x=10 and chest x=2 give local x=12
        // before ToWorld.
        var r = l?.Room(c.room);
        return r == null ? Vector3.zero : RaidDefs.ToWorld(l, copy, r.x + c.x, r.z + c.z);
    }

    private static readonly Dictionary<long, float> LastAsk = new();

    private static void RPC_Open(long sender, string dungeonId, string chestId)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // A click is sent on a keydown, so holding E raises Interact's repeat a few times in the
        // same frame — these arrive back to back. The second one would be refused as already
        // opened while the first succeeded.
        if (LastAsk.TryGetValue(sender, out var last) && Time.time - last < 0.5f) return;
        // The time is stored before any check, so a refused request also starts the 0.5s window.
        LastAsk[sender] = Time.time;
        var who = DungeonServer.NameOf(sender);
        var me = DungeonServer.OnlinePlayers().FirstOrDefault(o => o.Peer == sender);
        // A null dungeon id is looked up as an empty one rather than passed on as null.
        var def = DungeonData.Get(dungeonId ?? "");
        var chest = def?.chests?.FirstOrDefault(c => c.id == chestId);
        // An unknown or offline sender gets no refusal note; the note below needs both a name and
        // a position.
        if (who == null || me == null) return;
        // Pick the copy the player is actually standing in.
        var host = def == null ? null
            : DungeonServer.HostsOf(def).FirstOrDefault(h => h.Built != null && h.Inside(me.Pos));
        var run = host?.Run;
        var m = run?.Find(who);
        var state = Of(run);

        // Mirrors the client gate so a hacked client cannot loot a chest from a distance.
        // Measure flat: the chest spot is the ground and me.Pos can be above the body, so a 3D
        // distance would grow with the height; more than 4m apart vertically is out of reach.
        var gap = float.MaxValue;
        if (host != null && chest != null)
        {
            var at = WorldOf(host.Built.Layout, host.Index, chest);
            gap = Mathf.Abs(me.Pos.y - at.y) > 4f ? float.MaxValue : Utils.DistanceXZ(me.Pos, at);
        }

        bool guarded = chest != null && run != null && !string.IsNullOrEmpty(chest.guard)
            && GuardAlive(run, chest.guard);
        bool sealedBy = chest != null && run != null && !string.IsNullOrEmpty(chest.boss)
            && !run.Killed.Contains(chest.boss);
        // Despite the name, this is true when the chest needs no key or its key is already in the
        // run's Keys.
        bool locked = chest != null && state != null
            && (string.IsNullOrEmpty(chest.locked) || state.Keys.Contains(chest.locked));

        var refusal = DungeonChestRules.CanOpen(chest, run != null && run.Spawned, m != null, host != null,
            gap, state != null && chest != null && state.Opened.Contains(chest.id),
            guarded, sealedBy, locked);
        if (refusal != DungeonChestRules.Refusal.None)
        {
            Refused++;
            // Where the two sides believed each other to be — the whole question when a player
            // reports a sealed chest they were standing next to.
            var cat = host != null && chest != null ? WorldOf(host.Built.Layout, host.Index, chest) : Vector3.zero;
            Note($"refused {who} {dungeonId}/{chestId}: {refusal} (player {me.Pos.x:0.0},{me.Pos.y:0.0},{me.Pos.z:0.0}, chest {cat.x:0.0},{cat.y:0.0},{cat.z:0.0}, copy {host?.Index ?? -1}, {(me.Body != null ? "body" : "ref pos")})");
            // When chest is set, def is set too, because chest was found in def.chests.
            var keyName = chest == null ? null : def.keys?.FirstOrDefault(k2 => k2.id == chest.locked)?.name;
            DungeonServer.Send(who, "ValheimMMO_D5Note",
                DungeonChestRules.Message(refusal, chest, keyName));
            return;
        }

        Open(run, chest, who, WorldOf(host.Built.Layout, host.Index, chest));
    }

    private static bool GuardAlive(DungeonServer.Run run, string packId)
    {
        var p = DungeonPulls.Of(run).FirstOrDefault(x => x.Def.id == packId);
        // A guard id that matches no pack in the run counts as alive, so the chest stays guarded.
        return p == null || DungeonPulls.InitialAlive(p) > 0;
    }

    public static void Open(DungeonServer.Run run, DungeonChestDef chest, string opener, Vector3 position)
    {
        var def = run.Host.Def;
        var state = Of(run);
        // Opened is marked before any loot is rolled, so a repeat request for this chest is
        // refused as already opened.
        state.Opened.Add(chest.id);
        Opens++;
        var lockKey = "chest:" + chest.id;

        // Who shares it: everyone currently standing inside this run at the moment it is opened.
        // Members keeps every body ever seen, so "present" must be "now" — otherwise a group that
        // walked out still collected the share for the chest it missed.
        var present = run.Members.Where(m => Time.time - m.LastInside < 60f && !CharacterServer.IsGmName(m.Name)).ToList();
        // Anyone already saved to this chest's lockout is skipped.
        var names = DungeonChestRules.Sharers(
            present.Select(m => new KeyValuePair<string, float>(m.Name, Time.time - m.LastInside)),
            n => DungeonServer.Lockouts.IsSaved(n, def.id, lockKey), n => false);
        var sharers = present.Where(m => names.Contains(m.Name)).ToList();

        // Everyone present is saved only after Sharers has read the lockouts; saving first would
        // make every member look saved already and nobody would share.
        foreach (var m in present) DungeonServer.Lockouts.Save(m.Name, def.id, lockKey);
        // Marked dirty once, after all the saves.
        DungeonServer.Lockouts.MarkDirty();

        var total = def.chests.Count;
        // Opened also holds "door:" entries from ServerTick; counting over def.chests keeps doors
        // out of the tally.
        var done = def.chests.Count(c => state.Opened.Contains(c.id));
        DungeonServer.Note(run, $"{opener} opens {chest.name}. (Chests {done}/{total})");

        // Everyone present who was skipped is told why.
        foreach (var m in present.Where(m => !sharers.Contains(m)))
            DungeonServer.Send(m.Name, "ValheimMMO_D5Note",
                "You have shared " + chest.name + " today already: nothing from it for you until the reset.");

        // With no sharers, nothing is rolled, but the key and the weekly credit below are still
        // handed out.
        if (sharers.Count > 0) Loot(run, chest, sharers, position);

        // A key sealed into this chest goes to the whole run.
        if (!string.IsNullOrEmpty(chest.key)) GiveKey(run, chest.key);

        // Weeklies count this chest (dungeon X, chest Y) for everyone present.
        foreach (var m in present) Weeklies.Credit(DungeonServer.PeerOf(m.Name), "dungeonchest", def.id + "/" + chest.id);
        DungeonSystems.Of(run).NextSend = 0f;
        Note($"opened {def.id}/{chest.id} by {opener}; present {present.Count}, sharing {sharers.Count}");
    }

    private static void Loot(DungeonServer.Run run, DungeonChestDef chest, List<DungeonServer.Member> sharers, Vector3 position)
    {
        var def = run.Host.Def;
        double D() => UnityEngine.Random.value; // qlint-ignore: UnityEngine.Random — same RNG plated loot rolls with
        var plan = DungeonChestRules.Plan(chest.loot, def.level, def.completion?.gold ?? 0, D);
        LastCoins = plan.CoinsEach;

        // Coins: everyone who really looted it, scaled to level.
        foreach (var m in sharers)
        {
            // The copper is scaled per member; a result of zero or less pays nothing.
            var coppers = LevelSync.RewardCopper(m.Name, plan.CoinsEach, def.maxLevel);
            if (coppers <= 0) continue;
            ServerLoot.DeliverCoins(m.Name, position, coppers);
            Currency.EconomyTelemetry.Count("dungeonchest", coppers, m.Name);
        }

        // Gear: each piece is mostly the class's line, so the same chest is not the same board for a
        // melee group and a magic one.
        int tier = def.Zone.Tier;
        var roles = sharers.Select(m => ItemRoles.RoleOfClass(m.ClassId)).Where(r => r != ItemRole.None).ToList();
        var items = new List<ItemDrop.ItemData>();
        int rares = 0, epics = 0;
        foreach (var r in plan.Gear)
        {
            // 80% of pieces take a sharer's role picked uniformly, so two members of one class
            // double its odds. Otherwise, or with no roles, Range(1, 4) gives role 1, 2 or 3,
            // because the upper bound is exclusive.
            var role = roles.Count > 0 && UnityEngine.Random.value < 0.8f
                ? roles[UnityEngine.Random.Range(0, roles.Count)] // qlint-ignore: UnityEngine.Random — match LootRoller, no Game module here
                : (ItemRole)UnityEngine.Random.Range(1, 4);
            var item = LootRoller.CreateGear(tier, (Rarity)r, role);
            // A failed create is skipped, not re-rolled, so the board can hold fewer pieces than
            // planned.
            if (item == null) continue;
            Binding.Set(item, BindType.Pickup); // it leaves with the person who picks it up
            item.m_customData["ValheimMMO.Dungeon"] = def.id;
            if (LootRoller.GetRarity(item) == Rarity.Rare) rares++;
            items.Add(item);
        }

        // Consumables — already names, written straight to the prefab name they are created under.
        foreach (var kv in plan.Consumables)
        {
            var item = ItemCodec.NewItem(kv.Key, kv.Value);
            if (item != null) items.Add(item);
        }

        // The signature: a named item tied to the chest's boss (chest.loot.signatureFrom, else the
        // final boss), rolled for the sharers' classes.
        if (plan.SignatureLuck > 0f)
        {
            // A null signatureFrom is looked up as an empty id; the final boss is used when the
            // lookup gives null.
            var boss = def.Boss(chest.loot?.signatureFrom ?? "") ?? def.FinalBoss;
            var named = boss == null ? null : NamedItems.Roll("dungeon", def.id + "/" + boss.id,
                sharers.Select(s => s.ClassId).ToList(), 0, plan.SignatureLuck);
            if (named != null)
            {
                named.m_customData["ValheimMMO.Dungeon"] = def.id;
                if (LootRoller.GetRarity(named) == Rarity.Epic) epics++;
                else if (LootRoller.GetRarity(named) == Rarity.Rare) rares++;
                items.Add(named);
            }
        }
        // LastLoot is only replaced when loot is rolled, so an opening with no sharers leaves the
        // previous list.
        LastLoot.Clear();
        LastLoot.AddRange(items.Select(i => ItemCodec.DisplayName(i)));
        DungeonServer.HandOutRunLoot(run, chest.name, sharers, items, position, rares, epics);
    }

    public static void GiveKey(DungeonServer.Run run, string keyId)
    {
        var state = Of(run);
        // A key already held makes Add return false, so it is announced at most once per run.
        if (state == null || string.IsNullOrEmpty(keyId) || !state.Keys.Add(keyId)) return;
        var def = run.Host.Def;
        var key = def.keys?.FirstOrDefault(x => x.id == keyId);
        DungeonServer.Note(run, $"{key?.name ?? keyId} found." + (string.IsNullOrEmpty(key?.text) ? "" : " " + key.text));
        DungeonSystems.Of(run).NextSend = 0f;
        Note($"key {keyId} to run {run.Id}");
    }

    /// <summary>A boss down hands out its key and credits the weekly boss step for everyone present.</summary>
    public static void OnBossDown(DungeonServer.Run run, BossDef boss)
    {
        if (run == null || boss == null) return;
        if (!string.IsNullOrEmpty(boss.key)) GiveKey(run, boss.key);
        // Presence here uses the same 60s window as Open, but GM names are not filtered out.
        foreach (var m in run.Members.Where(m => Time.time - m.LastInside < 60f))
            Weeklies.Credit(DungeonServer.PeerOf(m.Name), "dungeonboss", run.Host.Def.id + "/" + boss.id);
    }

    // ---------------------------------------------------------- doors and packs

    /// <summary>
    /// The slow tick: keep every door in step with the keys found and the packs cleared.
    /// </summary>
    public static void ServerTick()
    {
        foreach (var host in DungeonServer.Hosts)
        {
            if (host.Built == null) continue;
            var def = host.Def;
            var run = host.Run;
            // A run that has not spawned gets no state, so every door of that copy is shut below.
            var state = run != null && run.Spawned ? Of(run) : null;

            // A pack counts as cleared once everything it started with is dead; its key goes to the run.
            if (state != null)
                foreach (var p in DungeonPulls.Of(run))
                {
                    if (state.Cleared.Contains(p.Def.id)) continue;
                    // A pack that started with nothing never counts as cleared, so its key cannot
                    // drop before it has spawned.
                    if (p.Initial.Count == 0 || DungeonPulls.InitialAlive(p) > 0) continue;
                    state.Cleared.Add(p.Def.id);
                    if (!string.IsNullOrEmpty(p.Def.key)) GiveKey(run, p.Def.key);
                }

            foreach (var door in def.doors ?? new List<DungeonDoorDef>())
            {
                bool open = state != null && DungeonChestRules.DoorOpen(door, run.Killed, state.Keys, state.Cleared);
                bool wasClosed = RaidGeometry.GateIsClosed(host.Built.Layout.id, host.Index, door.id);
                RaidGeometry.SetGate(host.Built.Layout.id, host.Index, door.id, closed: !open);
                // Door ids go into Opened with a "door:" prefix so they cannot collide with a
                // chest id. Add returns false after the first time, so each door is announced once
                // per run. wasClosed is read before SetGate changes it.
                if (open && wasClosed && state != null && state.Opened.Add("door:" + door.id))
                    DungeonServer.Note(run, $"{door.name} opens.");
            }
        }
    }

    // ---------------------------------------------------------- client sync

    /// <summary>Writes the run's chest, door and key state as one member sees it.</summary>
    public static void WriteTrack(ZPackage pkg, DungeonServer.Run run, string member)
    {
        var def = run.Host.Def;
        var state = Of(run);
        var chests = def.chests ?? new List<DungeonChestDef>();
        var saved = DungeonServer.Lockouts.SavedChests(member, def.id);
        // Wire order: chest count, then id, opened and saved for each chest; then the open door
        // count and ids; then the key count and names. The reader must follow the same order.
        pkg.Write(chests.Count);
        foreach (var c in chests)
        {
            pkg.Write(c.id ?? "");
            pkg.Write(state.Opened.Contains(c.id));
            pkg.Write(saved.Contains(c.id));
        }
        var doors = (def.doors ?? new List<DungeonDoorDef>())
            .Where(x => DungeonChestRules.DoorOpen(x, run.Killed, state.Keys, state.Cleared)).ToList();
        pkg.Write(doors.Count);
        foreach (var d in doors) pkg.Write(d.id ?? "");
        pkg.Write(state.Keys.Count);
        foreach (var k in state.Keys)
        {
            // Falls back to the raw key id when the key has no definition.
            pkg.Write(def.keys?.FirstOrDefault(x => x.id == k)?.name ?? k);
        }
    }

    public static object Describe(DungeonServer.Run run)
    {
        var state = Of(run);
        var def = run.Host.Def;
        return new
        {
            chests = (def.chests ?? new List<DungeonChestDef>()).Select(c => new
            {
                id = c.id,
                name = c.name,
                room = c.room,
                opened = state.Opened.Contains(c.id),
                pos = run.Host.Built != null ? new[] {
                    WorldOf(run.Host.Built.Layout, run.Host.Index, c).x,
                    WorldOf(run.Host.Built.Layout, run.Host.Index, c).y,
                    WorldOf(run.Host.Built.Layout, run.Host.Index, c).z } : new float[] { 0, 0, 0 },
            }).ToArray(),
            keys = state.Keys.ToArray(),
            cleared = state.Cleared.ToArray(),
            doors = (def.doors ?? new List<DungeonDoorDef>()).Select(x => new
            {
                id = x.id,
                opens = x.opens,
                open = DungeonChestRules.DoorOpen(x, run.Killed, state.Keys, state.Cleared),
            }).ToArray(),
        };
    }

    // ---------------------------------------------------------- client view

    /// <summary>Chests spawned on this client, by layout, copy and chest id.</summary>
    private static readonly Dictionary<string, Spawned> Here = new();

    private static float _nextClient;

    /// <summary>How many chests are spawned on this client right now.</summary>
    public static int ChestsHere => Here.Count;

    /// <summary>
    /// Keeps the spawned chests — and, off the server, the door gates — in step with the run the
    /// local player is in.
    /// </summary>
    public static void ClientTick(Player me)
    {
        if (me == null || Time.time < _nextClient) return;
        // Client work runs at most every 0.5s.
        _nextClient = Time.time + 0.5f;

        DungeonBuiltClient.Find(me.transform.position, out var my, out int myCopy);
        var track = DungeonSystemsClient.InRun ? DungeonSystemsClient.Current : null;
        bool server = ZNet.instance != null && ZNet.instance.IsServer();

        foreach (var def in DungeonBuilt.All)
        {
            var l = def.layout;
            for (int copy = 0; copy < l.copies; copy++)
            {
                // Only the copy the player stands in, and only when the tracked run is this
                // dungeon, shows open state. Every other copy reads as sealed.
                bool mine = ReferenceEquals(my, def) && myCopy == copy
                    && track != null && track.Id == def.id;

                // The server sets its own gates in ServerTick.
                if (!server)
                    foreach (var d in def.doors ?? new List<DungeonDoorDef>())
                        RaidGeometry.SetGate(l.id, copy, d.id, closed: !mine || !track.DoorsOpen.Contains(d.id));

                foreach (var chest in def.chests ?? new List<DungeonChestDef>())
                {
                    // The key is layout id, copy and chest id, joined by "|".
                    string tag = l.id + "|" + copy + "|" + chest.id;
                    Here.TryGetValue(tag, out var s);

                    // A copy that is not built has no chests.
                    if (!RaidGeometry.IsBuilt(l.id, copy))
                    {
                        if (s != null) { if (s.Root != null) UnityEngine.Object.Destroy(s.Root); Here.Remove(tag); }
                        continue;
                    }
                    // A Root that Unity has destroyed is spawned again.
                    if (s == null || s.Root == null) { s = Make(def, l, copy, chest); if (s == null) Here.Remove(tag); else Here[tag] = s; }
                    // A chest whose prefab does not resolve is retried on every tick.
                    if (s == null) continue;

                    bool open = mine && track.ChestsOpened.Contains(chest.id);
                    s.Chest.Opened = open;
                    s.Chest.SavedToday = mine && track.ChestsSaved.Contains(chest.id);

                    // Sealed: cyan. Open: the glow goes, the chest stays.
                    if (s.Glow != null && s.Glow.enabled == open) s.Glow.enabled = !open;
                }
            }
        }
    }

    private static Spawned Make(DungeonDef d, VaultLayout l, int copy, DungeonChestDef chest)
    {
        var pos = WorldOf(l, copy, chest);
        // The ray starts 2.5m above the spot and reaches 3.5m below it, ignoring triggers. With no
        // hit, the computed spot is kept.
        if (Physics.Raycast(pos + Vector3.up * 2.5f, Vector3.down, out var hit, 6f,
            LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore))
            pos = hit.point;
        var rot = Quaternion.Euler(0f, RaidDefs.Yaw(l) + chest.yaw, 0f);

        var prefab = PieceShape.Resolve(!string.IsNullOrEmpty(chest.prefab) ? chest.prefab : ChestLook(d));
        var go = prefab != null ? LocalPrefab.Spawn(prefab, pos, rot, null, false, null) : null;
        if (go == null) return null;
        go.name = "ValheimMMO_DungeonChest_" + chest.id;

        var obj = go.AddComponent<ChestObject>();
        obj.DungeonId = d.id;
        obj.ChestId = chest.id;
        obj.Title = chest.name;

        var glowGo = new GameObject("glow");
        glowGo.transform.SetParent(go.transform, false);
        glowGo.transform.localPosition = Vector3.up * 1.1f;
        var light = glowGo.AddComponent<Light>();
        light.type = LightType.Point;
        // Falls back to plain cyan if the hex string does not parse.
        light.color = UnityEngine.ColorUtility.TryParseHtmlString(SealedGlow, out var c) ? c : Color.cyan;
        light.range = 4.5f;
        light.intensity = 1.4f;
        light.shadows = LightShadows.None;

        return new Spawned { Root = go, Glow = light, Chest = obj };
    }

    public const string SealedGlow = "#8fd8ff";

    /// <summary>What the sealed chest looks like, by zone tier.</summary>
    public static string ChestLook(DungeonDef d)
    {
        // Plated chest library by tier — graves for the crypts, towers for the vault, and the
        // plain wood box as the fallback the game always has.
        int tier = d.Zone?.Tier ?? 0;
        return tier switch
        {
            0 => "TreasureChest_meadows|TreasureChest_forestcrypt|piece_chest_wood",
            1 => "TreasureChest_forestcrypt|TreasureChest_blackforest|piece_chest_wood",
            2 => "TreasureChest_sunkencrypt|TreasureChest_swamp|piece_chest_wood",
            3 => "TreasureChest_mountaincave|TreasureChest_mountains|piece_chest_wood",
            _ => "TreasureChest_dvergrtower|TreasureChest_plains_stone|piece_chest_wood",
        };
    }

    public static void ClientClear()
    {
        foreach (var s in Here.Values) if (s.Root != null) UnityEngine.Object.Destroy(s.Root);
        Here.Clear();
    }

    private sealed class Spawned
    {
        public GameObject Root;
        public Light Glow;
        public ChestObject Chest;
    }

    public static void AskOpen(string dungeonId, string chestId)
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(OpenRpc, dungeonId, chestId);
    }

    /// <summary>
    /// What the chest is, as the game sees it: something E can be pressed on. Hover and interact
    /// only — it holds no inventory, so vanilla never gets near it.
    /// </summary>
    public class ChestObject : MonoBehaviour, Hoverable, Interactable
    {
        public string DungeonId;
        public string ChestId;
        public string Title;
        public bool Opened;
        public bool SavedToday;

        public string GetHoverName() => Title;
        public string GetHoverText()
        {
            if (Opened) return Title + "\n<color=#9a9a9a>Opened in this run</color>";
            var saved = SavedToday ? "\n<color=#9a9a9a>You have shared it today: its loot goes to the others</color>" : "";
            var text = Title + "\n[<color=yellow><b>$KEY_Use</b></color>] Open for the group" + saved;
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Starts 10s in the past so the first press always goes through.
        /// </summary>
        private float _asked = -10f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a fresh press by the local player on an unopened chest sends a request.
            if (hold || Opened) return false;
            if (!(user is Player p) || p != Player.m_localPlayer) return false;
            // A held E repeats the prompt; this is a question, not a channel.
            if (Time.time - _asked < 1f) return false;
            _asked = Time.time;
            DungeonChests.AskOpen(DungeonId, ChestId);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
