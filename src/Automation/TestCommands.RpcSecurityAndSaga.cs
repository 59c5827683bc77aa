using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server;

namespace ValheimMMO.Automation;

/// <summary>
/// The mod's private automation commands.
/// </summary>
public static partial class TestCommands
{
    /// <summary>
    /// Returns false for commands it doesn't own, so the caller can try other handlers.
    /// </summary>
    private static bool TryHandleRpcSecurity(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            case "rpcguard_status":
                result = new
                {
                    isServer = ZNet.instance != null && ZNet.instance.IsServer(),
                    selfPeer = ZNet.GetUID(), status = RpcGuard.Status()
                };
                return true;
            case "rpcguard_reset":
                RpcGuard.ResetCounters();
                result = new { reset = true };
                return true;
            case "rpcguard_rule":
            {
                // A missing rpc looks up "" and reports a null rule.
                string rpc = (string)args["rpc"] ?? "";
                result = new
                {
                    rpc, rule = RpcRules.Table.TryGetValue(rpc, out RpcRule r)
                        ? new { sender = r.Sender.ToString(), maxBytes = r.MaxBytes, perSecond = r.PerSecond, burst = r.Burst }
                        : null
                };
                return true;
            }
            case "rpcguard_audit":
                result = new
                {
                    lines = ZRoutedRpc.instance != null
                        ? RpcGuard.Audit(ZRoutedRpc.instance).ToArray()
                        : new string[0]
                };
                return true;
            case "rpcguard_send":
            {
                // Both instances are needed: routing uses ZRoutedRpc, and target and sender
                // lookups use ZNet.
                if (ZRoutedRpc.instance == null || ZNet.instance == null)
                    throw new InvalidOperationException("not connected");
                string rpc = (string)args["rpc"] ?? throw new ArgumentException("rpc missing");
                long target = GuardTarget(args["to"]);
                object[] ps = GuardParams(args["params"] as JArray);
                string claim = (string)args["sender"];
                bool forged = !string.IsNullOrEmpty(claim);
                // Whether a send is forged depends only on a non-empty claim. A "server" claim
                // with no server peer leaves sender at 0, and ForgedSend then throws on the
                // missing peer.
                long sender = 0L; // 0 = a genuine routed send
                if (forged)
                {
                    if (claim == "server")
                        sender = ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
                    else if (claim.StartsWith("player:", StringComparison.Ordinal))
                        sender = GuardPlayer(claim.Substring(7)).GetComponent<ZNetView>().GetZDO().GetOwner();
                    else if (!long.TryParse(claim, out sender))
                        throw new ArgumentException("sender: server, player:Name or a peer id");
                }
                // A missing n gives 1, and out-of-range values are clamped: 0 becomes 1 and 1000
                // becomes 500.
                int n = Mathf.Clamp((int?)args["n"] ?? 1, 1, 500);
                for (int i = 0; i < n; i++)
                {
                    if (forged) ForgedSend(sender, target, rpc, ps);
                    else ZRoutedRpc.instance.InvokeRoutedRPC(target, rpc, ps);
                }
                // A genuine send reports this peer's own id as the sender.
                result = new { sent = rpc, target, forged, sender = forged ? sender : ZNet.GetUID(), n, parameters = ps.Length };
                return true;
            }
            case "rpcguard_adminlist_forge":
            {
                // A hand-forged AdminList sent from a client to the server; the server is expected
                // to block it whatever the list contains.
                ZNetPeer server = ZNet.instance?.GetServerPeer()
                    ?? throw new InvalidOperationException("no server connection (a client only)");
                JArray ids = args["ids"] as JArray;
                // The placeholder is used only when ids is absent. An array whose entries are all
                // empty forges an empty list.
                var list = ids?.Select(t => (string)t).Where(t => !string.IsNullOrEmpty(t)).ToList()
                    ?? new List<string> { "76561190000000123" }; // a SteamID64 nobody holds
                var pkg = new ZPackage();
                // The count comes first, then each id as a string.
                pkg.Write(list.Count);
                foreach (var s in list)
                    pkg.Write(s);
                // This goes straight down the server connection, not through the routed path.
                server.m_rpc.Invoke("AdminList", pkg);
                result = new { forged = list.ToArray() };
                return true;
            }
            case "rpcguard_adminlist_state":
            {
                // What the admin gate is deciding on right now.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    throw new InvalidOperationException("the server only");
                string account = (string)args["account"] ?? "";
                var list = AdminListOf();
                result = new
                {
                    ids = list != null ? list.GetList().ToArray() : new string[0],
                    account,
                    isAdmin = account.Length > 0 && RealmRules.IsAdmin(account),
                    listed = list != null && account.Length > 0 && list.GetList().Contains(account),
                    status = AdminListGuard.Status()
                };
                return true;
            }
            case "rpcguard_adminlist_reload":
            {
                // Make the server re-read its admin list now instead of waiting on Load()'s own timer.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    throw new InvalidOperationException("the server only");
                SyncedList list = AdminListOf() ?? throw new InvalidOperationException("no admin list");
                // The stored load date is cleared before Load runs, so that call reads the list
                // instead of skipping it.
                AccessTools.Field(typeof(SyncedList), "m_lastLoadDate").SetValue(list, DateTime.MinValue);
                AccessTools.Method(typeof(SyncedList), "Load").Invoke(list, null);
                result = new { ids = list.GetList().ToArray() };
                return true;
            }
            case "rpcguard_clean":
            {
                // Exposing the text cleaners lets the test drive the real methods instead of restating their rules.
                string text = (string)args["text"] ?? "";
                // max bounds the chat and block cleaners. The item cleaner ignores it.
                int max = (int?)args["max"] ?? 500;
                result = new
                {
                    item = Loot.SoftReserve.CleanItem(text),
                    chat = Social.ChatChannels.Clean(text, true, max),
                    block = Social.ChatChannels.CleanBlock(text, max)
                };
                return true;
            }
        }
        return false;
    }

    /// <summary>The admin list the server holds.</summary>
    private static SyncedList AdminListOf()
        => AccessTools.Field(typeof(ZNet), "m_adminList").GetValue(ZNet.instance) as SyncedList;

    private static long GuardTarget(JToken to)
    {
        string s = to?.ToString() ?? "server";
        switch (s)
        {
            // With no server peer, the target is this peer's own id.
            case "server": return ZNet.instance.GetServerPeer()?.m_uid ?? ZNet.GetUID();
            // Target 0 addresses everybody.
            case "everybody": return 0L;
        }
        if (s.StartsWith("player:", StringComparison.Ordinal))
            return GuardPlayer(s.Substring(7)).GetComponent<ZNetView>().GetZDO().GetOwner();
        return long.TryParse(s, out long uid) ? uid : throw new ArgumentException("to: server, everybody, player:Name or a peer id");
    }

    /// <summary>
    /// Names match case-insensitively, and only players with a valid ZNetView count. The first
    /// match wins.
    /// </summary>
    private static Player GuardPlayer(string name)
        => Player.GetAllPlayers()
            .FirstOrDefault(p => string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)
                                 && p.GetComponent<ZNetView>()?.IsValid() == true)
        ?? throw new ArgumentException($"no loaded player '{name}'");

    /// <summary>Typed parameters → the object[] RoutedRPC really carries: one element each.
    /// A pkg element is a nested ZPackage built from its own parameter list.</summary>
    private static object[] GuardParams(JArray list)
    {
        var params_ = new List<object>();
        // A missing list sends the message with no parameters.
        if (list == null)
            return params_.ToArray();
        foreach (var p in list)
        {
            string type = (string)p["t"];
            JToken value = p["v"];
            switch (type)
            {
                // A null string value is sent as "".
                case "string": params_.Add((string)value ?? ""); break;
                case "int": params_.Add((int)value); break;
                case "long": params_.Add((long)value); break;
                case "float": params_.Add((float)value); break;
                case "bool": params_.Add((bool)value); break;
                // The value is narrowed unchecked, so 300 arrives as 44.
                case "byte": params_.Add((byte)(int)value); break;
                case "zdoid":
                {
                    // The expected form is "uid:id", such as "123:4". Any other count of parts
                    // gives ZDOID.None, but non-numeric parts throw.
                    string[] parts = ((string)value ?? "").Split(':');
                    params_.Add(parts.Length == 2 ? new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1])) : ZDOID.None);
                    break;
                }
                case "player":
                    params_.Add(GuardPlayer((string)value).GetZDOID());
                    break;
                case "vector3": params_.Add(new Vector3((float)value[0], (float)value[1], (float)value[2])); break;
                case "pkg":
                {
                    var pkg = new ZPackage();
                    // The nesting recurses, so a pkg can hold further pkgs. A missing inner list
                    // gives an empty package.
                    foreach (var e in GuardParams(value as JArray))
                        WriteParam(pkg, e);
                    params_.Add(pkg);
                    break;
                }
                default: throw new ArgumentException("param type: string, int, long, float, bool, byte, zdoid, vector3, player, pkg");
            }
        }
        return params_.ToArray();
    }

    /// <summary>
    /// This must handle every type GuardParams can produce; a new type needs adding in both places.
    /// </summary>
    private static void WriteParam(ZPackage pkg, object o)
    {
        switch (o)
        {
            case string v: pkg.Write(v); break;
            case int v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            default: throw new ArgumentException($"can't write {o?.GetType().Name}");
        }
    }

    /// <summary>A hand-forged routed message: id / sender / target / target ZDO / method hash /
    /// parameters, with a chosen `sender` field, sent straight to the server peer.</summary>
    private static void ForgedSend(long sender, long target, string rpc, object[] ps)
    {
        ZNetPeer server = ZNet.instance.GetServerPeer()
            ?? throw new InvalidOperationException("no server connection (a client only)");
        var pkg = new ZPackage();
        foreach (var p in ps)
            WriteParam(pkg, p);
        // The fields must be written in exactly the order given in the summary above; moving one
        // shifts every later field the reader takes in.
        var msg = new ZPackage();
        // Random.Range's int overload excludes its upper bound, so the id falls in
        // 1..int.MaxValue-1 and is never zero.
        msg.Write((long)UnityEngine.Random.Range(1, int.MaxValue)); // the message id
        msg.Write(sender);
        msg.Write(target);
        msg.Write(ZDOID.None);
        // The method travels as the stable hash of its name, not the name itself.
        msg.Write(rpc.GetStableHashCode());
        // The parameters go in as one nested package, after the header fields.
        msg.Write(pkg);
        server.m_rpc.Invoke("RoutedRPC", msg);
    }


    /// <summary>
    /// An explicit account wins over a name lookup. If neither resolves, the call throws.
    /// </summary>
    private static string AccountArg(JObject args)
        => (string)args["account"]
           ?? CharacterServer.ByName((string)args["name"])?.Account
           ?? throw new ArgumentException("{account | name}: no such account");

    /// <summary>The Saga's commands — state, tree, spend, pending plans, reset, migrate, deeds and
    /// grant — driving the same methods the panel uses.</summary>
    private static bool TryHandleSaga(string cmd, JObject args, out object result)
    {
        result = null;
        Player me = Player.m_localPlayer;
        switch (cmd)
        {
            case "saga_state": // server view (an account) or the client's local view
                // The server needs an account to describe. A client reports only its own local
                // state.
                result = TestBridge.IsServer
                    ? (object)Progression.AccountProgress.Describe(AccountArg(args))
                    : Progression.AccountProgress.ClientState(me);
                return true;
            // The same view, reachable under the name an automation script reaches for.
            case "account_achievements":
                result = TestBridge.IsServer
                    ? (object)Progression.AccountProgress.Describe(AccountArg(args))
                    : Progression.AccountProgress.ClientState(me);
                return true;
            case "saga_tree": // the trees as the Saga panel shows them
            {
                var ranks = Progression.Saga.RanksOf(me);
                int available = UI.SagaPanel.Available(me);
                result = new
                {
                    open = UI.SagaPanel.IsOpen, tree = UI.SagaPanel.Current.ToString(), available,
                    rows = Progression.Saga.Rows, pointsPerRow = Progression.Saga.PointsPerRow,
                    spent = Progression.Saga.Spent(ranks), cap = Progression.Saga.Cap,
                    reset = Progression.AccountProgress.ResetAvailable, resetText = Progression.AccountProgress.ResetText,
                    trees = Progression.Saga.Trees.Select(t => new {
                        tree = t, spent = Progression.Saga.SpentInTree(ranks, t) }).ToArray(),
                    perks = Progression.Saga.Perks.Select(k => new {
                        id = k.Id, tree = k.Tree,
                        name = Progression.Saga.Veiled(me, k) ? "???" : k.Name,
                        row = k.Row, col = k.Col, requires = k.Requires, reqRank = k.ReqRank,
                        met = Progression.Saga.RequirementMet(ranks, k),
                        rank = Progression.Saga.Rank(me, k.Id), max = k.Max,
                        veiled = Progression.Saga.Veiled(me, k), needsPoints = k.NeedsPoints,
                        tierMet = Progression.Saga.TierMet(ranks, k),
                        opened = UI.SagaPanel.Opened(ranks, k), state = UI.SagaPanel.StateOf(me, k, ranks, available).ToString()
                    }).ToArray()
                };
                return true;
            }
            case "saga_spend": // one perk, or on the server a whole batch
            {
                string error;
                if (TestBridge.IsServer)
                {
                    // perks maps perk id to count. Without it, the single perk arg is spent once,
                    // and a missing perk becomes the key "".
                    var batch = (JObject)args["perks"];
                    var perks = batch == null
                        ? new Dictionary<string, int> { [(string)args["perk"] ?? ""] = 1 }
                        : batch.Properties().ToDictionary(p => p.Name, p => (int)p.Value);
                    result = Progression.AccountProgress.TestSpend(AccountArg(args), perks);
                }
                else
                {
                    // client: a click goes through the panel's Spend, otherwise the plain TrySpend
                    error = (bool?)args["click"] == true
                        ? UI.SagaPanel.Spend((string)args["perk"])
                        : Progression.Saga.TrySpend(me, (string)args["perk"]);
                    result = new { error, local = Progression.AccountProgress.ClientState(me) };
                }
                return true;
            }
            // The panel's pending plan for either tree.
            case "tree_pending":
            {
                // Any tree value other than "saga" selects the mastery panel.
                bool saga = (string)args["tree"] == "saga";
                var p = saga ? UI.SagaPanel.Pending : UI.MasteryPanel.Pending;
                string err = null;
                // Steps run in the order add, remove, apply, cancel, and each overwrites err, so
                // only the last step's error survives. Cancel never sets it.
                if ((string)args["add"] != null)
                    err = saga ? UI.SagaPanel.AddPending((string)args["add"]) : UI.MasteryPanel.AddPending((string)args["add"]);
                if ((string)args["remove"] != null)
                    err = saga ? UI.SagaPanel.RemovePending((string)args["remove"]) : UI.MasteryPanel.RemovePending((string)args["remove"]);
                if ((bool?)args["apply"] == true)
                    err = saga ? UI.SagaPanel.ApplyPending() : UI.MasteryPanel.ApplyPending();
                if ((bool?)args["cancel"] == true)
                {
                    if (saga) UI.SagaPanel.CancelPending();
                    else UI.MasteryPanel.CancelPending();
                }
                result = new
                {
                    error = err,
                    pending = p.Pending.ToDictionary(kv => kv.Key, kv => kv.Value),
                    total = p.Total,
                    available = saga ? UI.SagaPanel.Available(me) - p.Total
                        : Classes.MasteryTrees.Available(me) - p.Total
                };
                return true;
            }
            case "saga_reset":
            {
                if (TestBridge.IsServer)
                    result = Progression.AccountProgress.TestReset(AccountArg(args),
                        (bool?)args["weekly"] == true, (bool?)args["clearTimer"] == true);
                else
                {
                    string error = Progression.Saga.Reset(me);
                    result = new { error, local = Progression.AccountProgress.ClientState(me) };
                }
                return true;
            }
            // server only
            case "saga_migrate":
                if (!TestBridge.IsServer) throw new InvalidOperationException("saga_migrate runs on the server");
                result = Progression.AccountProgress.TestMigrate();
                return true;
            case "saga_deeds":
                if (TestBridge.IsServer)
                    result = Progression.AccountProgress.Describe(AccountArg(args));
                else
                    result = Progression.Saga.Deeds.Select(d => new
                    {
                        id = d.id, category = d.category, name = d.name, key = d.key, count = d.count,
                        progress = Progression.AccountProgress.Progress(d),
                        done = Progression.AccountProgress.DeedsDone.ContainsKey(d.id),
                        by = Progression.AccountProgress.DeedsDone.TryGetValue(d.id, out var entry) ? entry.By : null
                    }).ToArray();
                return true;
            case "saga_grant": // admin grant, on the server, for an account
                if (!TestBridge.IsServer) throw new InvalidOperationException("saga_grant runs on the server");
                result = Progression.AccountProgress.TestGrant(AccountArg(args),
                    (int?)args["points"] ?? 1);
                return true;
        }
        return false;
    }
}
