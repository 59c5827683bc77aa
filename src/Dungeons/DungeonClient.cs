/*
 * Holds a local player's entry into a dungeon until the server answers, and acts on what the
 * server sends back. Pressing an outside door whose target lies above y 1000 stores that door as
 * pending and routes an enter request; the reply either shows a refusal or reopens the door
 * through a one-shot bypass flag. Tick opens a pending door once the timeout passes if the player
 * is still close to it. Expel, loot, reward, note and lockout messages arrive through the handlers
 * set up in RegisterRpcs, and each looted item is routed by PathFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using Logger = Jotunn.Logger;

namespace ValheimMMO.Dungeons;

/// <summary>
/// The client half. Entering asks the server first and opens whichever door asked once it
/// answers. Leaving goes out through the engine's own teleporters. Loot from runs goes to the
/// pick window, straight to one member, to the master looter or to a roll.
/// </summary>
[HarmonyPatch]
public static class DungeonClient
{
    /// <summary>
    /// Routed RPCs are matched by these strings, so renaming one breaks the pairing with whatever
    /// registers or invokes the same name.
    /// </summary>
    public const string EnterRpc = "ValheimMMO_D5Enter";
    public const string EnterReplyRpc = "ValheimMMO_D5EnterReply";
    public const string ExpelRpc = "ValheimMMO_D5Expel";
    public const string NoteRpc = "ValheimMMO_D5Note";
    public const string LootRpc = "ValheimMMO_D5Loot";
    public const string RewardRpc = "ValheimMMO_D5Reward";
    public const string InfoRpc = "ValheimMMO_D5Info";
    public const string InfoReplyRpc = "ValheimMMO_D5InfoReply";
    public const string BossDownRpc = "ValheimMMO_D5BossDown";

    /// <summary>
    /// Seconds a door request waits for a reply before Tick opens the door anyway. Within the same
    /// window, repeated presses on the same door send nothing new.
    /// </summary>
    private const float ReplyTimeout = 4f;
    private const string NoteColor = "#ff9933";

    public static readonly List<string> Log = new();
    public static string LastReply = "";
    public static string LastNote = "";

    /// <summary>
    /// The door waiting for a reply. It is cleared by the reply or by Tick, whichever comes first,
    /// so only one of them can open it.
    /// </summary>
    private static Teleport _pending;
    /// <summary>
    /// The door whose next Interact must reach the vanilla code untouched. It is set and cleared
    /// around a single call in Open.
    /// </summary>
    private static Teleport _bypass;
    private static float _pendingAt;
    public static bool LastReplyOk;
    public static int LootReceived;
    public static int RewardsReceived;
    public static int Expelled;
    public static long LastRewardGold;
    public static int LastRewardTier;

    public enum LootPath
    {
        Window,
        Direct,
        Master,
        Roll
    }

    public static void RegisterRpcs(ZRoutedRpc rpc)
    {
        rpc.Register<ZPackage>(EnterReplyRpc, RPC_EnterReply);
        rpc.Register<string>(ExpelRpc, RPC_Expel);
        // A null note is stored as empty so readers of LastNote never see null.
        rpc.Register<string>(NoteRpc, delegate (long sender, string text)
        {
            LastNote = text ?? "";
            Show(text, MessageHud.MessageType.TopLeft);
        });
        rpc.Register<ZPackage>(LootRpc, RPC_Loot);
        rpc.Register<ZPackage>(RewardRpc, RPC_Reward);
        // Each line of the lockout reply goes to the log and chat only, not to the centre of the
        // screen.
        rpc.Register<string>(InfoReplyRpc, delegate (long sender, string text)
        {
            foreach (string line in text.Split('\n'))
                Show(line, MessageHud.MessageType.TopLeft, center: false);
        });
    }

    /// <summary>
    /// Client frame: if no reply came in time, the door still opens as long as the player
    /// is standing beside it.
    /// </summary>
    public static void Tick()
    {
        // Example: a request sent at t=10 is still awaited at 13.9. At 14.0 it is cleared and the
        // door opens only if the player is within 6 units of it.
        if (_pending == null || Time.time - _pendingAt < ReplyTimeout) return;
        Teleport door = _pending;
        _pending = null;
        var p = Player.m_localPlayer;
        if (door != null && p != null && Vector3.Distance(door.transform.position, p.transform.position) < 6f)
            Open(door, p);
    }

    // --- feedback ---

    /// <summary>
    /// Every notice goes into the log and the chat in the note colour and, unless told
    /// otherwise, onto the screen as well.
    /// </summary>
    private static void Show(string text, MessageHud.MessageType type, bool center = true)
    {
        // Null or empty notices are dropped entirely and never reach the log.
        if (string.IsNullOrEmpty(text)) return;
        Social.ClientChat.Show(Log, NoteColor, text);
        if (center) Player.m_localPlayer?.Message(type, text);
    }

    // --- entering ---

    [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
    [HarmonyPrefix]
    private static bool Teleport_Interact(Teleport __instance, Humanoid character, bool hold, ref bool __result)
    {
        // Only the local player's plain press on a door with a target is gated. Held presses,
        // other characters and doors without a target behave as vanilla.
        if (hold || character == null || character != Player.m_localPlayer || __instance.m_targetPoint == null) return true;
        // Doors used from inside an interior, or leading below y 1000, are never gated. RPC_Expel
        // uses the same 1000 height to tell dungeon doors apart.
        if (character.InInterior() || __instance.m_targetPoint.transform.position.y < 1000f) return true;
        // The bypass is consumed here, so a second press goes through the server again.
        if (_bypass == __instance)
        {
            _bypass = null;
            return true;
        }
        if (ZNet.instance == null || ZRoutedRpc.instance == null) return true;
        // A door that belongs to no location, by position or by its zone, is left to vanilla.
        var loc = Location.GetLocation(__instance.transform.position) ?? Location.GetZoneLocation(ZoneSystem.GetZone(__instance.transform.position));
        if (loc == null) return true;

        // Setting __result to true and returning false reports the press as handled while skipping
        // the vanilla teleport.
        __result = true;
        if (_pending == __instance && Time.time - _pendingAt < ReplyTimeout) return false;
        _pending = __instance;
        _pendingAt = Time.time;

        var p = (Player)character;
        Mythic.SendPick();
        ZPackage pkg = new();
        // The request is written as location key, level, class id (null sent as empty), raid flag,
        // and the pipe-joined names of non-simulated party members. The reader must take them in
        // this order.
        var key = World.LocationReset.Key(loc.transform.position);
        pkg.Write(key);
        var prog = Core.ProgressionData.Get(p);
        pkg.Write(prog.Level);
        pkg.Write(prog.ClassId ?? "");
        pkg.Write(Party.PartyManager.IsRaid);
        pkg.Write(string.Join("|", Party.PartyManager.Members.Where(m => !m.Simulated).Select(m => m.Name).ToArray()));
        ZRoutedRpc.instance.InvokeRoutedRPC(EnterRpc, pkg);
        return false;
    }

    private static void Open(Teleport door, Player p)
    {
        _bypass = door; // this opening only - the vanilla room prompt still stands
        // This call re-enters Teleport_Interact, which sees _bypass and lets vanilla run. The flag
        // is cleared afterwards as well, because the prefix can return early before consuming it.
        door.Interact(p, false, false);
        _bypass = null;
    }

    private static void RPC_EnterReply(long sender, ZPackage pkg)
    {
        // The reply is a success flag followed by a text. On refusal the text is shown and the
        // door stays shut.
        bool ok = pkg.ReadBool();
        string why = pkg.ReadString();
        LastReplyOk = ok;
        LastReply = why;
        // The pending door is taken and cleared before the outcome is checked. A late reply after
        // Tick has already acted therefore finds no door and opens nothing.
        Teleport door = _pending;
        _pending = null;
        var p = Player.m_localPlayer;
        if (!ok)
        {
            Show(why, MessageHud.MessageType.Center);
            return;
        }
        if (door == null || p == null) return;
        Open(door, p);
        // On success an empty text opens the door silently.
        if (why.Length > 0) Show(why, MessageHud.MessageType.Center);
    }

    // --- being put out / looting ---

    private static void RPC_Expel(long sender, string why)
    {
        var p = Player.m_localPlayer;
        // Expels are ignored unless the player is inside an interior.
        if (p == null || !p.InInterior()) return;
        Expelled++;
        Show(why, MessageHud.MessageType.Center);
        // Leaving a built dungeon comes first. Only when that declines is an exit door searched
        // for.
        if (DungeonBuiltClient.Leave(p)) return;
        // Through the engine's own doors - right side out of the dungeon
        var exit = UnityEngine.Object.FindObjectsOfType<Teleport>()
            .Where(t => t.m_targetPoint != null && t.transform.position.y > 1000f && t.m_targetPoint.transform.position.y < 1000f)
            .OrderBy(t => Vector3.Distance(t.transform.position, p.transform.position))
            .FirstOrDefault();
        // The nearest door that sits above y 1000 and leads below it is used only within 200
        // units. Otherwise the player is dropped 1 unit above the ground at the same x and z, or
        // at y 50 when no zone system exists.
        if (exit != null && Vector3.Distance(exit.transform.position, p.transform.position) < 200f)
        {
            exit.Interact(p, false, false);
            return;
        }
        Vector3 d = p.transform.position;
        d.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(d.x, 0f, d.z)) + 1f : 50f;
        p.TeleportTo(d, p.transform.rotation, true);
    }

    /// <summary>
    /// Which way a drop goes, decided from plain inputs alone so it can be tested on its own.
    /// </summary>
    public static LootPath PathFor(bool inParty, int eligibleInParty, LootMode mode, bool leader, bool good)
    {
        // Examples: not in a party gives Window. Exactly one eligible member gives Direct whatever
        // the mode. Three eligible under MasterLooter, with the local player leading and a rare
        // item, gives Master. The same case without leadership gives Roll.
        if (!inParty || eligibleInParty == 0) return LootPath.Window;
        if (eligibleInParty == 1) return LootPath.Direct;
        if (mode == LootMode.MasterLooter && leader && good) return LootPath.Master;
        return LootPath.Roll;
    }

    /// <summary>
    /// Every member is sent the same drop, and each decides for themselves whether it's theirs.
    /// </summary>
    private static void RPC_Loot(long sender, ZPackage pkg)
    {
        // The package holds an unused leading string, then the boss, position, a count and
        // eligible names, and a count and packed items. Items that fail to unpack are dropped and
        // not counted.
        pkg.ReadString();
        string boss = pkg.ReadString();
        Vector3 at = pkg.ReadVector3();
        var eligible = new List<string>();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) eligible.Add(pkg.ReadString());
        var items = new List<ItemDrop.ItemData>();
        int m = pkg.ReadInt();
        for (int i = 0; i < m; i++)
        {
            var item = ItemCodec.Unpack(new ZPackage(pkg.ReadByteArray()));
            if (item != null) items.Add(item);
        }
        LootReceived += items.Count;
        HandleLoot(boss, at, eligible, items, simulated: false);
    }

    /// <summary>
    /// The decision, on its own: who may have what, by <see cref="PathFor"/>.
    /// Returns the choice per item, in order.
    /// </summary>
    public static List<LootPath> HandleLoot(string boss, Vector3 at, List<string> eligible,
        List<ItemDrop.ItemData> items, bool simulated)
    {
        var paths = new List<LootPath>();
        var local = Player.m_localPlayer;
        if (local == null) return paths;
        // Eligible members are matched to party members through DungeonServer.Same. Simulated
        // members count only when simulated is true.
        var among = PartyManager.Members
            .Where(m => (simulated || !m.Simulated) && eligible.Any(e => DungeonServer.Same(e, m.Name)))
            .ToList();
        foreach (var item in items)
        {
            // Each item is judged on its own, so one drop can split between paths.
            bool good = LootRoller.GetRarity(item) >= Rarity.Rare;
            var path = PathFor(PartyManager.InParty, among.Count, PartyManager.Mode, PartyManager.IsLeader, good);
            paths.Add(path);
            switch (path)
            {
                case LootPath.Window: LootWindow.Add(item, local.transform.position + Vector3.up); break;
                // Direct is chosen only when exactly one member is eligible, so among[0] is that
                // member.
                case LootPath.Direct: LootDistributor.GiveTo(among[0], item, local.transform.position + Vector3.up);
                    break;
                case LootPath.Master: MasterLoot.Add(item); break;
                default:
                    // When every member is eligible the roll is unrestricted and no notice is
                    // given. Otherwise only the eligible members may roll, and the notice names
                    // them.
                    bool all = among.Count == PartyManager.Members.Count;
                    LootRolls.Start(item, at, all ? null : among,
                        all ? null : ItemCodec.DisplayName(item) + " from " + boss + ": only " +
                                     string.Join(", ", among.Select(m => m.Name).ToArray()) + " may roll (the others are saved to it)");
                    break;
            }
        }
        return paths;
    }

    private static void RPC_Reward(long sender, ZPackage pkg)
    {
        string id = pkg.ReadString();
        float levels = pkg.ReadSingle();
        long gold = pkg.ReadLong();
        // The tier is read only if bytes remain, and defaults to 0, so a package ending after gold
        // still parses.
        int tier = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
        var p = Player.m_localPlayer;
        if (p == null) return;
        RewardsReceived++;
        LastRewardGold = gold;
        LastRewardTier = tier;
        Progression.Achievements.Count(p, "dungeons");
        Progression.Achievements.Count(p, Pets.PetRewards.ClearKey(id));
        Progression.Seen.OnDungeonCleared(p, id);
        int level = Core.ProgressionData.Get(p).Level;
        // Example: levels 0.3 with 1000 XP needed for the next level gives 300 XP. Zero or
        // negative results grant nothing, and the same holds for gold.
        long xp = (long)Mathf.Round(levels * Progression.XpSystem.XpToNextRaw(level));
        if (xp > 0) Progression.XpSystem.AddXp(p, xp, Progression.XpSource.Quest);
        if (gold > 0) Currency.Gold.Add(p, gold, true);
        Quests.QuestManager.OnDungeonCleared(p, id);
        // The tier name is added only for tiers above 0.
        Show($"{id}{(tier > 0 ? " (" + Mythic.TierName(tier) + ")" : "")} cleared: +{xp} XP, +{Currency.Economy.Format(gold, false)}", MessageHud.MessageType.Center);
        // Then the lockouts as they stand now.
        Mythic.AskInfo(force: true);
    }

    // --- lockouts ---

    public static void AskInfo()
    {
        // Without a routed RPC instance nothing is sent.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(InfoRpc);
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    [HarmonyPostfix]
    private static void RegisterCommands()
    {
        // Both console commands send the same lockout request.
        new Terminal.ConsoleCommand("mmo_lockouts", "- your dungeon lockouts and which dungeon copies are free",
            args => AskInfo());
        new Terminal.ConsoleCommand("lockouts", "- your dungeon lockouts and which dungeon copies are free",
            args => AskInfo());
    }

}
