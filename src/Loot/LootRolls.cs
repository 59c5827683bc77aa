/*
 * Runs need/greed/pass loot rolls among party members. Start opens a session, passes on behalf of
 * members out of range or not on the reserved list, answers simulated members at once, queues a
 * local prompt for the host and sends a RollStart RPC to each remote member. Answers come back
 * through Choose or RPC_RollChoice into RecordChoice. Server-run sessions go to ServerLoot;
 * otherwise the answer is stored in the session. Once every member has answered, or Tick finds the
 * deadline passed, Resolve rolls, picks a winner, hands over the item and announces the result to
 * the party. Tick must be called regularly so stale sessions and prompts expire.
 */
namespace ValheimMMO.Loot;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Party;
using Core;
using Server;

public static class LootRolls
{
    // Bumped whenever a roll prompt arrives or leaves, so the popup rebuilds its buttons.
    public static int Version;
    /// <summary>
    /// Combined with the local peer id this gives session ids such as "42:1", "42:2", so ids from
    /// different hosts stay apart.
    /// </summary>
    static int _counter;

    public static float Timeout => Plugin.RollTimeout.Value;
    /// <summary>
    /// Sessions holds only the rolls this machine runs, while Prompts holds rolls awaiting the
    /// local player's answer, whichever peer owns them.
    /// </summary>
    static readonly Dictionary<string, Session> Sessions = new();
    public static readonly List<Prompt> Prompts = new();

    /// <summary>
    /// LootWindow.CountWaiting includes these items, so loot still being rolled counts as waiting.
    /// </summary>
    public static IEnumerable<ItemDrop.ItemData> OwnedItems => Sessions.Values.Select(s => s.Item);

    public static void RegisterRpcs(ZRoutedRpc rpc)
    {
        rpc.Register<string, ZPackage>("ValheimMMO_RollStart", RPC_RollStart);
        rpc.Register<string, int>("ValheimMMO_RollChoice", RPC_RollChoice);
        rpc.Register<string>("ValheimMMO_RollResult", (_, text) => ShowResult(text));
        rpc.Register<ZPackage>("ValheimMMO_LootAward", RPC_LootAward);
    }

    public class Prompt
    {
        public string SessionId; public long OwnerPeer; public ItemDrop.ItemData Item;
        public float ExpiresAt;
        public RollChoice Chosen;
    }

    class Session
    {
        public string Id; public ItemDrop.ItemData Item; public Vector3 Position;
        public float Deadline;
        public readonly Dictionary<string, RollChoice> Choices = new();
        public List<PartyMember> Members;
    }

    // `only` limits who rolls when the item is soft-reserved for particular members;
    // `onlyReason` is the line the table shows then. With both null it's a plain roll.
    public static void Start(ItemDrop.ItemData item, Vector3 position,
        List<PartyMember> only = null, string onlyReason = null)
    {
        // The member list is copied at start, so members joining or leaving mid-roll don't change
        // who must answer.
        var s = new Session { Id = $"{PartyManager.MyPeer}:{++_counter}", Item = item,
            Position = position, Deadline = Time.time + Timeout, Members = PartyManager.Members.ToList() };
        Sessions[s.Id] = s;
        // With a reason, that reason is announced. With a reserve list but no reason, the
        // reserving names are listed. A plain roll announces nothing here.
        if (only != null && onlyReason != null) Announce(onlyReason);
        else if (only != null)
            Announce($"{ItemCodec.DisplayName(item)} is soft-reserved by {string.Join(", ", only.Select(m => m.Name).ToArray())}: only they roll");

        foreach (var m in s.Members)
        {
            // Members who can't take part get Pass up front, so TryResolve doesn't wait on them.
            if (!PartyManager.InLootRange(m, position)) { s.Choices[m.Key] = RollChoice.Pass; continue; }
            if (only != null && !only.Any(o => o.Key == m.Key)) { s.Choices[m.Key] = RollChoice.Pass; continue; }
            // A rejoined member carries the last class we saw; keep the host's own fresh.
            if (PartyManager.Self(m) && Player.m_localPlayer != null) m.ClassId = ProgressionData.Get(Player.m_localPlayer).ClassId;
            if (PartyManager.Self(m))
                AddPrompt(s.Id, PartyManager.MyPeer, item);
            else if (m.Simulated)
                s.Choices[m.Key] = SimulatedChoice(m, item);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(m.PeerId, "ValheimMMO_RollStart",
                    s.Id, ItemCodec.Pack(item));
        }
        // This resolves at once when no one got a prompt, for example a party of only simulated or
        // distant members.
        TryResolve(s);
    }

    // Simulated members answer at once: usually Need when their class can use the
    // item, otherwise mostly Greed.
    static RollChoice SimulatedChoice(PartyMember m, ItemDrop.ItemData item)
    {
        // For an item the class can use, the odds are 70% Need, 18% Greed (0.3 × 0.6) and 12%
        // Pass. For any other item they are 60% Greed and 40% Pass.
        if (ItemRoles.CanNeed(item, m.ClassId) && Random.value < 0.7f) return RollChoice.Need;
        return Random.value < 0.6f ? RollChoice.Greed : RollChoice.Pass;
    }

    static void AddPrompt(string sessionId, long owner, ItemDrop.ItemData item)
    {
        Prompts.Add(new Prompt { SessionId = sessionId, OwnerPeer = owner, Item = item,
            ExpiresAt = Time.time + Timeout });
        Version++;
    }

    public static void Choose(Prompt p, RollChoice choice)
    {
        // A prompt already answered ignores later calls, such as Tick expiring it after a click.
        if (p.Chosen != RollChoice.None) return;
        // A Need the local class can't use is refused; the prompt stays open.
        var mineClass = Player.m_localPlayer != null
            ? ProgressionData.Get(Player.m_localPlayer).ClassId : "";
        if (choice == RollChoice.Need && !ItemRoles.CanNeed(p.Item, mineClass)) return;
        p.Chosen = choice;
        // Removing the prompt and bumping Version makes the popup drop its buttons.
        Prompts.Remove(p);
        Version++;
        // The host's own prompts are recorded directly; prompts from other owners are answered by
        // RPC to that owner.
        if (p.OwnerPeer == PartyManager.MyPeer)
            RecordChoice(p.SessionId, PartyManager.MyPeer.ToString(), choice);
        else
            ZRoutedRpc.instance.InvokeRoutedRPC(p.OwnerPeer, "ValheimMMO_RollChoice", p.SessionId, (int)choice);
    }

    static void RPC_RollStart(long sender, string sessionId, ZPackage pkg)
    {
        // The message is dropped when the sender is neither a party member nor the server and
        // RpcGuard.Refuse returns true.
        if (!PartyManager.IsMember(sender) && !RpcGuard.FromServer(sender)
            && RpcGuard.Refuse("ValheimMMO_RollStart", sender, "not a party member")) return;
        if (sessionId == null || sessionId.Length > 64) return;
        var item = ItemCodec.Unpack(pkg); if (item != null) AddPrompt(sessionId, sender, item);
    }

    /// <summary>
    /// The member key is the sender's peer id as text, the same form Choose uses for the host.
    /// FromWire maps unrecognised ints to Pass.
    /// </summary>
    static void RPC_RollChoice(long sender, string sessionId, int choice) =>
        RecordChoice(sessionId, sender.ToString(), RollChoices.FromWire(choice));

    static void RPC_LootAward(long sender, ZPackage pkg)
    {
        if (!PartyManager.IsMember(sender) && !RpcGuard.FromServer(sender)
            && RpcGuard.Refuse("ValheimMMO_LootAward", sender, "not a party member")) return;
        var item = ItemCodec.Unpack(pkg);
        var p = Player.m_localPlayer;
        if (item != null && p != null)
            LootWindow.Add(item, p.transform.position + Vector3.up);
    }

    static void RecordChoice(string sessionId, string memberKey, RollChoice choice)
    {
        // Sessions run by the server are answered through ServerLoot.
        if (ServerLoot.OwnsSession(sessionId))
        {
            // A key that doesn't parse as a peer id is dropped.
            if (long.TryParse(memberKey, out var peer)) ServerLoot.OnChoice(peer, sessionId, choice);
            return;
        }
        if (!Sessions.TryGetValue(sessionId, out var s)) return;
        // Answers from outside the session, or repeats, are ignored, so the first answer stands.
        if (!s.Members.Any(m => m.Key == memberKey) || s.Choices.ContainsKey(memberKey)) return;
        s.Choices[memberKey] = RollChoices.Counted(choice);
        TryResolve(s);
    }

    public static void Tick()
    {
        // Both loops walk copies because Resolve and Choose remove entries. An expired prompt is
        // answered with Pass, which reaches a remote owner by RPC.
        if (Sessions.Count > 0)
            foreach (var s in Sessions.Values.ToList())
                if (Time.time >= s.Deadline) Resolve(s);

        // Expire prompts so an unanswered roll popup doesn't hang the queue forever.
        if (Prompts.Count > 0)
            foreach (var p in Prompts.ToList())
                if (Time.time >= p.ExpiresAt) Choose(p, RollChoice.Pass);
    }

    static void TryResolve(Session s)
    {
        if (s.Members.All(m => s.Choices.ContainsKey(m.Key))) Resolve(s);
    }

    static void Resolve(Session s)
    {
        // The session is removed first, so late choices or a later Tick find nothing to resolve
        // again.
        Sessions.Remove(s.Id);
        var role = ItemRoles.RoleOf(s.Item);
        var lines = new List<string>(); PartyMember winner = null;
        var best = RollChoice.None; var bestScore = -1;
        foreach (var m in s.Members)
        {
            // A Need the member's class can't use drops to Greed. Need beats Greed,
            // then the higher roll wins.
            if (!s.Choices.TryGetValue(m.Key, out var c)) c = RollChoice.Pass;
            // Counted folds None into Pass.
            c = RollChoices.Counted(c);
            if (c == RollChoice.Need && !ItemRoles.CanNeed(s.Item, m.ClassId)) c = RollChoice.Greed;
            if (c == RollChoice.Pass || c == RollChoice.None) { lines.Add($"{m.Name}: Pass"); continue; }
            // The int overload excludes the upper bound, so rolls run from 1 to 100.
            var roll = Random.Range(1, 101);
            lines.Add($"{m.Name}: {c} {roll}");
            // Suppose A has Greed 90, then B has Need 20, then C has Need 20. B replaces A because
            // Need beats Greed, and C doesn't replace B because ties keep the earlier member.
            if (winner == null || (c == RollChoice.Need && best != RollChoice.Need)
                || (c == best && roll > bestScore))
                { winner = m; best = c; bestScore = roll; }
        }
        string name = ItemCodec.DisplayName(s.Item);
        string result = winner != null
            ? $"{winner.Name} wins {name} ({best} {bestScore})" : $"Everyone passed on {name}";
        Announce(string.Join(", ", lines.ToArray()) + "\n" + result);
        // When everyone passed, the item goes into the local loot window at the drop position.
        if (winner != null) LootDistributor.GiveTo(winner, s.Item, s.Position);
        else LootWindow.Add(s.Item, s.Position);
    }

    // Everyone sees the outcome, not just whose machine it resolved on.
    public static void Announce(string text)
    {
        // The text is shown locally and sent to each non-simulated remote member.
        ShowResult(text);
        foreach (var m in PartyManager.Members)
            if (!m.Simulated && !PartyManager.Self(m))
                ZRoutedRpc.instance.InvokeRoutedRPC(m.PeerId, "ValheimMMO_RollResult", text);
    }

    static void ShowResult(string text)
    {
        // Each line goes to party chat; only the last line, the result, goes to the HUD.
        var lines = text.Split('\n');
        foreach (var l in lines)
            PartyChat.Show(null, l, "#ffd75e");
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, lines[lines.Length - 1]);
    }
}
