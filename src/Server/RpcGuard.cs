using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>Server-side integrity checks on the mod's network messages: who sent it, who it was aimed at, and how often (docs/RPC_SECURITY.md).</summary>
    [HarmonyPatch]
    public static class RpcGuard
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> ReportOnly;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Network", "RpcGuard", true,
                "Drop the mod's network messages that come from the wrong sender: server messages from a player's game, " +
                "messages for the server aimed at another player, a sender id that isn't the connection's own, unknown " +
                "messages, and floods (docs/RPC_SECURITY.md)");
            ReportOnly = ServerConfig.Bind(config, "Network", "RpcGuardReportOnly", false,
                "With RpcGuard on: log and count what would be dropped, but let it through (a safety valve if a legitimate message is caught)");

            // Build up front rather than on the first packet, so a hash collision in the rule table is logged at load
            try { Build(); }
            catch (Exception e) { Plugin.Log.LogError("RpcGuard: the rule table could not be built: " + e.Message); }
        }

        /// <summary>
        /// Counts as on until Bind has run, so messages arriving before the config is bound are
        /// still checked.
        /// </summary>
        private static bool On { get { return Enabled == null || Enabled.Value; } }

        // ---- the rule table ----

        private sealed class Entry
        {
            public string Name;
            public RpcRule Rule;
        }

        private static Dictionary<int, Entry> _byHash;

        // Every name the mod uses, by hash: the rule table's names and the ValheimMMO_ constants of this assembly
        private static readonly Dictionary<int, string> OurNames = new Dictionary<int, string>();
        private static HashSet<int> _ours;

        /// <summary>Hashes the rule table and our constants once. A hash shared by two rules is logged and the second rule left out.</summary>
        private static void Build()
        {
            // Builds once. _byHash is assigned last, so a non-null _byHash means _ours is set too,
            // and a build that throws is retried on the next call.
            if (_byHash != null) return;

            var byHash = new Dictionary<int, Entry>();
            foreach (var kv in RpcRules.Table)
            {
                int hash = kv.Key.GetStableHashCode();
                // On a clash the first rule keeps the hash, so messages under either name are
                // judged by the first rule.
                if (byHash.TryGetValue(hash, out var other))
                    Plugin.Log.LogError("RpcGuard: " + kv.Key + " and " + other.Name + " have the same hash");
                else
                {
                    byHash[hash] = new Entry { Name = kv.Key, Rule = kv.Value };
                    OurNames[hash] = kv.Key;
                }
            }

            var ours = new HashSet<int>(byHash.Keys);
            foreach (var name in ConstantNames())
            {
                int hash = name.GetStableHashCode();
                ours.Add(hash);
                // A rule's name takes precedence over a constant with the same hash.
                if (!OurNames.ContainsKey(hash)) OurNames[hash] = name;
            }
            _ours = ours;
            _byHash = byHash;
        }

        /// <summary>The names we send, taken from the string constants of this assembly. Reflection over the whole assembly: a
        /// new message is <c>public const string RPC_X = "ValheimMMO_X";</c> and nothing else - it cannot be forgotten here.
        /// <para>Only our own assembly is scanned, never the mods others load.</para></summary>
        internal static IEnumerable<string> ConstantNames()
        {
            Type[] types;
            try { types = typeof(RpcGuard).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            foreach (var type in types)
            {
                FieldInfo[] fields;
                try { fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch (Exception) { continue; }
                foreach (var field in fields)
                {
                    // IsLiteral admits only const fields; a static readonly string is never picked
                    // up.
                    if (field.FieldType != typeof(string) || !field.IsLiteral) continue;
                    string value;
                    try { value = field.GetRawConstantValue() as string; } catch (Exception) { continue; }
                    if (value != null && value.StartsWith("ValheimMMO_", StringComparison.Ordinal)) yield return value;
                }
            }
        }

        public static RpcSender? SenderOf(string name) => RpcRules.Table.TryGetValue(name, out var rule) ? rule.Sender : (RpcSender?) null;

        // ---- outcomes ----

        public static long Checked, Dropped, Passed, WouldDrop;

        /// <summary>The last few messages refused, for the console. Logging is rate-limited per kind and sender: a flood of bad
        /// packets is exactly when the list mustn't scroll away, and exactly when logging each one would be the attack's victim
        /// too. The first time is logged at once so a false positive is seen immediately.</summary>
        public static readonly List<string> Recent = new List<string>();
        private static readonly Dictionary<string, long> DropsBy = new Dictionary<string, long>();
        private static readonly Dictionary<string, float> LoggedAt = new Dictionary<string, float>();

        // ---- per-sender rate limits ----

        private struct Key : IEquatable<Key>
        {
            public long Sender, Target;
            public int Method;
            public bool Equals(Key o) => Sender == o.Sender && Target == o.Target && Method == o.Method;
            public override bool Equals(object o) => o is Key && Equals((Key) o);
            public override int GetHashCode() => (Sender.GetHashCode() * 397) ^ (Target.GetHashCode() * 31) ^ Method;
        }

        private sealed class Bucket
        {
            public float Tokens, At;
        }

        private static readonly Dictionary<Key, Bucket> Buckets = new Dictionary<Key, Bucket>();
        private static float _nextSweep;

        // The connection behind an rpc handle doesn't change while it is open: remembering it saves scanning every peer on every message
        private static ZRpc _lastRpc;
        private static ZNetPeer _lastPeer;

        public static long ForgedSenders;

        /// <summary>One incident per sender per minute, so a client that keeps forging doesn't flood the incident log.</summary>
        private static readonly Dictionary<long, float> SenderReportedAt = new Dictionary<long, float>();

        /// <summary>A routed message whose recorded sender isn't the connection it came on. Refused, and reported as an
        /// incident. Returns whether the message is dropped.</summary>
        private static bool ForgedSender(ZNetPeer peer, long claimed, int method)
        {
            ForgedSenders++;
            string name = OurNames.TryGetValue(method, out var n) ? n : "routed RPC #" + method;
            string who = Describe(claimed);
            bool drop = Refuse(name, peer.m_uid, "claimed to be " + who);

            float now = Time.realtimeSinceStartup;
            // Keyed by the connection's own id, not the claimed one, so rotating the forged id
            // still gives one incident per minute.
            if (!SenderReportedAt.TryGetValue(peer.m_uid, out float at) || now - at >= 60)
            {
                // Cleared whole once over 500 senders rather than let grow; the worst case is an
                // extra incident for a sender seen again.
                if (SenderReportedAt.Count > 500) SenderReportedAt.Clear();
                SenderReportedAt[peer.m_uid] = now;

                try
                {
                    // A failure to record doesn't change the drop decision returned below.
                    AntiCheatIncidents.Record("rpcsender", AcSeverity.Unambiguous, peer.m_uid,
                        "sent " + name + " claiming to be " + who + "; " + (drop ? "dropped" : "let through (RpcGuardReportOnly)"),
                        new Dictionary<string, double> { { "method", method }, { "forged", ForgedSenders } });
                }
                catch (Exception e) { Plugin.Log.LogWarning("RpcGuard: the forged-sender incident could not be recorded: " + e.Message); }
            }
            return drop;
        }

        private static string Describe(long sender)
        {
            if (sender == 0) return "nobody";
            var zn = ZNet.instance;
            if (zn == null) return sender.ToString();
            // Only a client has a server peer; on the server its own id is described by the
            // lookups below.
            if (!zn.IsServer() && zn.GetServerPeer()?.m_uid == sender) return "the server";
            var peer = zn.GetPeer(sender);
            if (peer != null) return peer.m_playerName + " (" + sender + ")";
            foreach (var p in Player.GetAllPlayers())
            {
                var nv = p.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == sender) return p.GetPlayerName() + " (" + sender + ")";
            }
            return sender.ToString();
        }

        /// <summary>Returns false when the message is over its limit, i.e. not to be dispatched.</summary>
        private static bool TakeToken(long sender, int method, long target, RpcRule rule, float now)
        {
            var key = new Key { Sender = sender, Method = method, Target = target };
            // A new bucket starts full, so the first Burst messages pass at once.
            if (!Buckets.TryGetValue(key, out var b)) Buckets[key] = b = new Bucket { Tokens = rule.Burst, At = now };

            // Refills at PerSecond for the time since the last message, capped at Burst. At 20/s
            // with burst 80, 10 tokens left and 0.5 s idle give min(80, 10 + 10) = 20.
            b.Tokens = Mathf.Min(rule.Burst, b.Tokens + (now - b.At) * rule.PerSecond);
            b.At = now;
            // Tokens are fractional; with fewer than one left the message is refused and nothing
            // is spent.
            if (b.Tokens < 1f) return false;

            b.Tokens -= 1f;
            return true;
        }

        // ---- the patch ----

        /// <summary>Checks a routed message before the game dispatches it. On the server the sender recorded in the packet must
        /// be the connection it came on, whatever the message; the mod's own messages must also follow their rule. Returning
        /// false drops the message.</summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool ZRoutedRpc_RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
        {
            if (!On || pkg == null || ZNet.instance == null) return true;

            // The header is read here, and the finally block restores this position so the game's
            // handler reads the package as if untouched.
            int pos = pkg.GetPos();
            try
            {
                // This first field isn't used by the checks.
                pkg.ReadLong();
                long sender = pkg.ReadLong();
                long target = pkg.ReadLong();
                pkg.ReadZDOID();
                int method = pkg.ReadInt();

                Build();
                bool ours = _ours.Contains(method);
                // What remains after the header: the message's own parameters, which MaxBytes
                // limits.
                int bytes = pkg.Size() - pkg.GetPos();

                if (ZNet.instance.IsServer())
                {
                    var peer = PeerOf(rpc);
                    if (peer == null) return true;                          // no peer for this connection; nothing to check against

                    // A sender id that isn't the connection's own is refused for every message, not only the mod's
                    if (sender != peer.m_uid)
                    {
                        // Checked counts only the mod's messages, so a forged sender on another
                        // message is counted in ForgedSenders alone.
                        if (ours) Checked++;
                        return !ForgedSender(peer, sender, method);
                    }
                    if (!ours) return true;         // not the mod's business

                    Checked++;
                    bool pass = OnServer(peer, sender, target, method, bytes);
                    if (pass) Passed++;
                    return pass;
                }

                // Client: only the mod's own messages are checked
                if (!ours) return true;
                Checked++;
                bool ok = OnClient(sender, method, bytes);
                if (ok) Passed++;
                return ok;
            }
            catch (Exception) { return true; }      // a message we can't read is not ours to drop; the game's own checks handle it
            finally { pkg.SetPos(pos); }
        }

        private static ZNetPeer PeerOf(ZRpc rpc)
        {
            if (rpc == null) return null;
            // The cached peer is reused only while it still holds this rpc handle; otherwise every
            // peer is scanned again.
            if (rpc == _lastRpc && _lastPeer != null && _lastPeer.m_rpc == rpc) return _lastPeer;
            foreach (var p in ZNet.instance.GetPeers())
            {
                if (p.m_rpc == rpc) { _lastRpc = rpc; _lastPeer = p; return p; }
            }
            return null;
        }

        private static bool OnServer(ZNetPeer peer, long sender, long target, int method, int bytes)
        {
            string name = OurNames.TryGetValue(method, out var n) ? n : method.ToString();
            // A ValheimMMO_ name with no rule lands here and is refused; Audit lists these at
            // load.
            if (!_byHash.TryGetValue(method, out var e)) return !Refuse(name, sender, "no sender rule (unknown message)");

            // The server's own id: a Client message must be aimed exactly at it, and target 0 is a
            // message to everybody.
            long self = ZNet.GetUID();
            switch (e.Rule.Sender)
            {
                case RpcSender.Server:
                    // The sender already matches a client connection here, so a Server message
                    // reaching the server this way is always refused.
                    return !Refuse(name, sender, "only the server sends this");

                case RpcSender.Client:
                    if (target != self) return !Refuse(name, sender, target == 0 ? "for the server, sent to everybody" : "for the server, aimed at another player");
                    return Bounded(e, sender, method, target, bytes);

                case RpcSender.Owner:
                // Both get only size and rate limits here; ownership, distance and line of sight
                // are left to the handlers' own checks.
                case RpcSender.Peer:
                    return Bounded(e, sender, method, target, bytes);

                default:
                    return !Refuse(name, sender, "not a routed message");
            }
        }

        private static bool OnClient(long sender, int method, int bytes)
        {
            string name = OurNames.TryGetValue(method, out var n) ? n : method.ToString();
            if (!_byHash.TryGetValue(method, out var e)) return !Refuse(name, sender, "no sender rule (unknown message)");

            // 0 when there is no server peer, and then every Server message is refused.
            long server = ZNet.instance.GetServerPeer()?.m_uid ?? 0;
            switch (e.Rule.Sender)
            {
                case RpcSender.Server:
                    // && binds tighter than ||: passes only from a known server, otherwise Refuse
                    // decides.
                    return sender == server && server != 0 || !Refuse(name, sender, "only the server sends this");

                case RpcSender.Client:
                    return !Refuse(name, sender, "only the server handles this");

                case RpcSender.Owner:
                case RpcSender.Peer:
                    // A client checks size only; rate limits are kept on the server.
                    return bytes <= e.Rule.MaxBytes || !Refuse(name, sender, bytes + " bytes (at most " + e.Rule.MaxBytes + ")");

                default:
                    return !Refuse(name, sender, "not a routed message");
            }
        }

        private static bool Bounded(Entry e, long sender, int method, long target, int bytes)
        {
            if (bytes > e.Rule.MaxBytes) return !Refuse(e.Name, sender, bytes + " bytes (at most " + e.Rule.MaxBytes + ")");
            // A PerSecond of zero, below zero or NaN means no rate limit.
            if (!(e.Rule.PerSecond > 0)) return true;

            // One bucket per sender, message and target, so the same message aimed at several
            // targets is limited per target.
            return TakeToken(sender, method, target, e.Rule, Time.realtimeSinceStartup)
                || !Refuse(e.Name, sender, string.Format("more than {0:0.#}/s (burst {1:0})", e.Rule.PerSecond, e.Rule.Burst));
        }

        /// <summary>Counts what each sender is dropped for and keeps the last few for the console. True when the message is
        /// dropped, false when it is only being counted (ReportOnly).</summary>
        public static bool Refuse(string rpc, long sender, string why)
        {
            bool report = ReportOnly != null && ReportOnly.Value;
            if (report) WouldDrop++; else Dropped++;

            string kind = rpc + "|" + why;
            // Only a new kind triggers the clear, so kinds already seen keep counting until the
            // table is full again.
            if (DropsBy.Count > 500 && !DropsBy.ContainsKey(kind)) DropsBy.Clear();  // one entry per (rpc, reason) pair; cleared rather than let grow
            DropsBy.TryGetValue(kind, out var seen);
            DropsBy[kind] = seen + 1;

            string line = (report ? "would drop " : "dropped ") + rpc + " from " + Describe(sender) + ": " + why;
            Recent.Add(string.Format("[{0:0.0}] {1}", Time.time, line));
            // Keeps the last 60 lines.
            if (Recent.Count > 60) Recent.RemoveAt(0);

            string logKey = kind + "|" + sender;
            float now = Time.realtimeSinceStartup;
            // Each kind and sender is logged at most once a minute, the first time at once; "so
            // far" counts the kind across all senders.
            if (!LoggedAt.TryGetValue(logKey, out float at) || now - at >= 60)
            {
                // Cleared whole beyond 2000 keys, which at worst logs some repeats early.
                if (LoggedAt.Count > 2000) LoggedAt.Clear();
                LoggedAt[logKey] = now;
                Plugin.Log.LogWarning("RpcGuard: " + line + (seen > 0 ? string.Format(" ({0} so far)", seen + 1) : ""));
            }

            // ReportOnly is read on each refusal, so switching it takes effect on the next
            // message.
            return !report;
        }

        private static ZRoutedRpc _audited;
        private static float _auditAt;
        private static int _audits;

        /// <summary>Audits the routed-RPC instance twice, ten and sixty seconds after it appears, and expires stale rate-limit buckets.</summary>
        public static void Tick()
        {
            var r = ZRoutedRpc.instance;
            // Forgetting the instance makes a new one, after a reconnect, be audited again.
            if (r == null) { _audited = null; return; }

            float now = Time.realtimeSinceStartup;
            // The first audit runs ten seconds after a new instance appears and the second fifty
            // seconds later, at sixty.
            if (!ReferenceEquals(_audited, r)) { _audited = r; _audits = 0; _auditAt = now + 10; }
            if (_audits < 2 && now >= _auditAt) { _audits++; _auditAt = now + 50; Audit(r); }

            if (now < _nextSweep) return;
            // Sweeps stale buckets at most every 30 seconds.
            _nextSweep = now + 30;

            List<Key> stale = null;
            foreach (var kv in Buckets)
                // A bucket that hasn't been touched in a minute has refilled long ago
                if (now - kv.Value.At > 60) (stale ?? (stale = new List<Key>())).Add(kv.Key);
            if (stale != null) foreach (var k in stale) Buckets.Remove(k);
        }

        // ---- reporting ----

        /// <summary>The registered messages of ours that have no sender rule, as found by the last Audit.</summary>
        public static readonly List<string> Unruled = new List<string>();

        /// <summary>Logs the registered messages of ours that have no sender rule; those are dropped from the network.</summary>
        public static List<string> Audit(ZRoutedRpc r)
        {
            Build();
            Unruled.Clear();

            // Reads the game's private handler table by reflection; if the field is missing the
            // audit reports nothing.
            var functions = FunctionsField?.GetValue(r) as System.Collections.IDictionary;
            if (functions == null) return Unruled;

            foreach (int hash in functions.Keys.Cast<int>())
            {
                // Only names the mod knows are checked; handlers registered by other mods are
                // ignored.
                if (OurNames.TryGetValue(hash, out var name) && !_byHash.ContainsKey(hash)) Unruled.Add(name);
            }

            if (Unruled.Count > 0)
                Plugin.Log.LogError("RpcGuard: " + Unruled.Count + " registered ValheimMMO_ RPC(s) have no sender rule in Server/RpcRules.cs " +
                                    "and are DROPPED from the network: " + string.Join(", ", Unruled.ToArray()));
            else
                Plugin.Log.LogInfo("RpcGuard: " + _byHash.Count + " sender rules; every registered ValheimMMO_ RPC has one");
            return Unruled;
        }

        /// <summary>What the guard has seen and done so far, for the console.</summary>
        public static object Status()
        {
            return new
            {
                On,
                ReportOnly = ReportOnly != null && ReportOnly.Value,
                Rules = RpcRules.Table.Count,
                BySender = RpcRules.Table.GroupBy(kv => kv.Value.Sender.ToString()).ToDictionary(g => g.Key, g => g.Count()),
                Checked,
                Passed,
                Dropped,
                WouldDrop,
                ForgedSenders,
                Buckets = Buckets.Count,
                Unruled = Unruled.ToArray(),
                DropsBy = DropsBy.ToDictionary(kv => kv.Key, kv => kv.Value),
                Recent = Recent.ToArray()
            };
        }

        public static void ResetCounters()
        {
            Checked = Dropped = Passed = WouldDrop = ForgedSenders = 0;
            DropsBy.Clear();
            LoggedAt.Clear();
            Recent.Clear();
            // Clearing the buckets also refills every sender's rate limit.
            Buckets.Clear();
            SenderReportedAt.Clear();
        }

        private static readonly FieldInfo FunctionsField = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");

        /// <summary>Whether <paramref name="sender"/> is the server we're connected to, or ourselves.</summary>
        public static bool FromServer(long sender)
        {
            var zn = ZNet.instance;
            if (zn == null) return false;
            // Our own id always counts, on the server and on a client alike.
            if (sender == ZNet.GetUID()) return true;
            // On the server only our own id is the server.
            if (zn.IsServer()) return false;
            var server = zn.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        /// <summary>Whether <paramref name="sender"/> owns the object <paramref name="id"/>, by ZDO ownership.</summary>
        public static bool Owns(long sender, ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null) return false;
            var zdo = ZDOMan.instance.GetZDO(id);
            return zdo != null && zdo.GetOwner() == sender;
        }

        /// <summary>Where the sender's player is: our own player, a player whose object the sender owns, or, on the server,
        /// the sender's connection's reference position. False when none is known.</summary>
        public static bool PositionOf(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            var zn = ZNet.instance;
            if (zn == null) return false;
            // Our own player's transform is used directly, ahead of the ownership scan.
            if (sender == ZNet.GetUID() && Player.m_localPlayer != null) { pos = Player.m_localPlayer.transform.position; return true; }

            foreach (var p in Player.GetAllPlayers())
            {
                var nv = p.GetComponent<ZNetView>();
                // The first player whose object the sender owns.
                if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == sender) { pos = p.transform.position; return true; }
            }
            if (zn.IsServer())
            {
                var peer = zn.GetPeer(sender);
                // Falls back to the connection's reference position, which only the server holds.
                if (peer != null) { pos = peer.GetRefPos(); return true; }
            }
            return false;
        }

        // Only the "terrain" layer blocks ClearLine: pieces and creatures between the two points don't count
        private static readonly int TerrainMask = LayerMask.GetMask("terrain");

        /// <summary>No terrain between the two points, each raised 1.2 m so the ground they stand on doesn't block the line.</summary>
        public static bool ClearLine(Vector3 a, Vector3 b)
        {
            // Without a "terrain" layer the mask is 0 and every line counts as clear.
            if (TerrainMask == 0) return true;
            a += Vector3.up * 1.2f;
            b += Vector3.up * 1.2f;
            return !Physics.Linecast(a, b, TerrainMask);
        }

        private static readonly int PlayerPrefab = "Player".GetStableHashCode();

        /// <summary>Whether a ZDO is a player character, by the prefab it was instantiated from.</summary>
        public static bool IsPlayer(ZDOID id)
        {
            var zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            return zdo != null && zdo.GetPrefab() == PlayerPrefab;
        }

        /// <summary>An rpc aimed at an object and run from another: the sender must own the source, the two must be within
        /// <paramref name="range"/>, and with <paramref name="lineCheck"/> no terrain may lie between them.
        /// <paramref name="allowHandOff"/> also admits a sender who doesn't own the source when the target isn't a player,
        /// the source is within range of it, and the sender's own position is within range of it too.</summary>
        public static bool OwnerRouted(string rpc, long sender, ZDOID source, ZDOID target, float range, bool lineCheck = false, bool allowHandOff = true)
        {
            // The server, or ourselves, skips every check here.
            if (FromServer(sender)) return true;

            var zdm = ZDOMan.instance;
            var t = zdm == null || target.IsNone() ? null : zdm.GetZDO(target);
            if (t == null) return !Refuse(rpc, sender, "no such target");
            Vector3 to = t.GetPosition();

            var s = source.IsNone() || zdm == null ? null : zdm.GetZDO(source);
            if (s == null) return !Refuse(rpc, sender, "no source");
            Vector3 from = s.GetPosition();

            float d = Vector3.Distance(from, to);
            // An owner of the source needs range and, when asked, a clear line; nothing else is
            // checked.
            if (s.GetOwner() == sender)
            {
                if (d > range) return !Refuse(rpc, sender, string.Format("source {0:0} m from the target (at most {1:0})", d, range));
                return !lineCheck || ClearLine(from, to) || !Refuse(rpc, sender, "ground between the source and the target");
            }

            // A hand-off has no line check, and never applies when the target is a player.
            if (allowHandOff && t.GetPrefab() != PlayerPrefab && d <= range
                && PositionOf(sender, out var pos) && Vector3.Distance(pos, to) <= range)
                return true;

            return !Refuse(rpc, sender, "the sender doesn't run the source");
        }

        /// <summary>An rpc about an object rather than a point near it: the sender must be within <paramref name="range"/> of
        /// the object's replicated position.</summary>
        public static bool NearObject(string rpc, long sender, ZDOID id, float range)
        {
            if (FromServer(sender)) return true;
            var zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            if (zdo == null) return !Refuse(rpc, sender, "no such object");
            return Near(rpc, sender, zdo.GetPosition(), range);
        }

        /// <summary>An rpc that runs the named object's own code: the sender must be the connection whose ZDO it is.</summary>
        public static bool OwnerOf(string rpc, long sender, ZDOID id)
        {
            return FromServer(sender) || Owns(sender, id) || !Refuse(rpc, sender, "the sender doesn't run that object");
        }

        /// <summary>An rpc that acts on the game state around a position: the sender must be within reach of it.</summary>
        public static bool Near(string rpc, long sender, Vector3 at, float range)
        {
            if (FromServer(sender)) return true;
            // A sender with no known position is refused.
            if (PositionOf(sender, out var pos) && Vector3.Distance(pos, at) <= range) return true;
            return !Refuse(rpc, sender, string.Format("not within {0:0} m", range));
        }
    }
}
