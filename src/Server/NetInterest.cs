/*
 * Throttles and measures the world updates a dedicated server sends to each player. A transpiler
 * swaps each call to the peer's own ShouldSend inside ZDOMan.CreateSyncList for the ShouldSend
 * here. The CreateSyncList prefix stores the peer's uid, position, squared ranges and throttle
 * flag in static fields, ShouldSend reads them for every object, and the postfix records list
 * sizes and clears them. BuildInfo emits a small method that reads the peer's per-object revisions
 * and last sync time. While a peer is being sent to, _sending is set, either by the SendZDOs
 * prefix or by BeginSend, and SendRoom and Sent charge that peer's token bucket and byte counters;
 * Tick turns the counters into per second rates and Snapshot reports them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Server
{
    /// <summary>Distance based sync rates on the dedicated server (off by default).
    /// Changes of objects past FullRateRange go out at most every MidInterval (moving things, FarInterval past FarRange)
    /// or StaticInterval (anything else); new objects, ownership changes, players and a peer's own objects always go.
    /// Also counts per peer send volume and can cap a peer's upload (PeerUploadKBps).</summary>
    [HarmonyPatch]
    public static class NetInterest
    {
        /// <summary>
        /// Compared with zdo.GetPrefab() in ShouldSend, so other players are never deferred,
        /// however far away they are.
        /// </summary>
        private static readonly int PlayerPrefab = "Player".GetStableHashCode();
        public static ConfigEntry<bool> DistanceRates;
        public static ConfigEntry<float> FullRateRange;
        public static ConfigEntry<float> FarRange;
        public static ConfigEntry<float> MidInterval;
        public static ConfigEntry<float> FarInterval;
        public static ConfigEntry<float> StaticInterval;
        public static ConfigEntry<int> PeerUploadKBps;
        public static ConfigEntry<int> SendQueueKB;

        /// <summary>
        /// The CreateSyncList prefix and ShouldSend read these entries without null checks, so Bind
        /// has to run before the first sync list is built; QueueLimit, SendRoom and Snapshot fall
        /// back to defaults when an entry is still null.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            DistanceRates = ValheimMMO.Core.ServerConfig.Bind(config, "Network", "DistanceRates", false,
                "World updates for far objects at a lower rate: moving things past FullRateRange at most every MidInterval (FarInterval past FarRange), anything else past FullRateRange every StaticInterval. New objects, ownership changes and other players always go at once (dedicated server)");
            FullRateRange = ValheimMMO.Core.ServerConfig.Bind(config, "Network", "FullRateRange", 64f,
                "Metres around a player within which every change goes out at full rate (20 per second)");
            FarRange = ValheimMMO.Core.ServerConfig.Bind(config, "Network", "FarRange", 128f,
                "Metres past which moving things use FarInterval");
            MidInterval = ValheimMMO.Core.ServerConfig.Bind(config, "Network", "MidInterval", 0.1f,
                "Seconds between updates of a moving thing (creature, ship, cart) between FullRateRange and FarRange");
            FarInterval = ValheimMMO.Core.ServerConfig.Bind(config, "Network", "FarInterval", 0.2f,
                "Seconds between updates of a moving thing past FarRange");
            StaticInterval = ValheimMMO.Core.ServerConfig.Bind(config, "Network", "StaticInterval", 0.5f,
                "Seconds between updates of anything else past FullRateRange (pieces, fires, smelters, items on the ground)");
            PeerUploadKBps = ValheimMMO.Core.ServerConfig.Bind(config, "Network", "PeerUploadKBps", 0,
                "Most world data per player and second, in KB as sent (after compression); 0 = no cap beyond Steam's 150 KB/s per connection");
            SendQueueKB = ValheimMMO.Core.ServerConfig.Bind(config, "Network", "SendQueueKB", 64,
                "World data the server lets wait in a player's send queue before it stops adding more (vanilla 10). Bigger sends more per update; smaller keeps a slow connection's updates fresher");
        }

        /// <summary>
        /// Everything here only acts when ZNet reports a dedicated server.
        /// </summary>
        private static bool Active => ZNet.instance != null && ZNet.instance.IsDedicated();

        // --- ZDOMan.CreateSyncList: peeking why each object is (not) sent ---

        public static readonly Dictionary<long, PeerNet> Peers = new Dictionary<long, PeerNet>();

        /// <summary>
        /// _info is built here, once, when the patch is applied. If any reflection piece is
        /// missing, the method comes back unchanged and vanilla decides what is sent.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> ZDOMan_CreateSyncList(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            _info = BuildInfo();
            if (_info == null || VanillaShouldSend == null || NetPeerOf == null)
            {
                Plugin.Log.LogWarning("NetInterest: Valheim's sync bookkeeping changed; distance rates are off");
                return list;
            }
            var replaced = 0;
            foreach (var ins in list)
            {
                if (ins.Calls(VanillaShouldSend))
                {
                    // The call was an instance call on the ZDOPeer with the ZDO as its argument. A
                    // static call taking (object peer, ZDO zdo) consumes the same two stack
                    // values, so only the target changes.
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(NetInterest), nameof(ShouldSend));
                    replaced++;
                }
            }
            if (replaced == 0)
            {
                Plugin.Log.LogWarning("NetInterest: ShouldSend not found in ZDOMan.CreateSyncList; distance rates are off");
                // A null _info makes the prefix bail out and Ready report false, so nothing else
                // relies on the emitted reader.
                _info = null;
            }
            return list;
        }

        /// <summary>
        /// The fields from here to _sendQueue describe the sync list or send currently in progress:
        /// the prefixes set them, ShouldSend and SendRoom read them, and the postfixes clear them.
        /// </summary>
        private static object _curPeer;
        private static PeerNet _cur;
        private static Vector3 _curPos;
        private static long _curUid;
        /// <summary>
        /// Squared ranges, so that ShouldSend can compare them with sqrMagnitude without taking a
        /// square root.
        /// </summary>
        private static float _full2, _far2, _now;
        private static bool _throttle;
        private static int _sentBefore;
        private static long _listStart;
        private static int _sendQueue;
        /// <summary>
        /// Has the same parameter list as the DynamicMethod that BuildInfo emits; CreateDelegate
        /// fails if the two differ.
        /// </summary>
        private delegate bool InfoFn(object peer, ZDOID id, out uint dataRevision, out ushort ownerRevision, out float syncTime);
        private static readonly System.Type PeerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
        private static readonly MethodInfo VanillaShouldSend = PeerType != null ? AccessTools.Method(PeerType, "ShouldSend") : null;
        private static readonly AccessTools.FieldRef<object, ZNetPeer> NetPeerOf = PeerType != null
            ? AccessTools.FieldRefAccess<ZNetPeer>(PeerType, "m_peer") : null;
        /// <summary>
        /// Read before and after SendZDOs; the difference is the number of objects sent to that
        /// peer.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, int> ZdosSent = AccessTools.FieldRefAccess<ZDOMan, int>("m_zdosSent");
        /// <summary>
        /// The objects CreateSyncList looked at; the postfix stores their count as Scanned.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>> SectorObjects = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>>("m_tempSectorObjects");

        [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
        [HarmonyPrefix]
        private static void ZDOMan_CreateSyncList_Pre(object peer)
        {
            // The reset comes first, so any early return leaves throttling off and ShouldSend does
            // only the vanilla revision checks.
            _curPeer = null;
            _cur = null;
            _throttle = false;
            _listStart = Stopwatch.GetTimestamp();
            if (!Active || _info == null || NetPeerOf == null) return;
            var net = NetPeerOf(peer);
            if (net == null) return;
            _curPeer = peer;
            _curUid = net.m_uid;
            _cur = Of(net);
            _now = Time.time;
            var zdo = net.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(net.m_characterID);
            // Distance is measured from the peer's character when it has one, and otherwise from
            // its reference position.
            _curPos = zdo != null ? zdo.GetPosition() : net.GetRefPos();
            // Throttling applies when DistanceRates is on or ServerLean.ShedLevel is at least 2,
            // and never to peers that ServerLean.IsPriorityPeer names.
            _throttle = (DistanceRates.Value || ServerLean.ShedLevel >= 2) && !ServerLean.IsPriorityPeer(net.m_uid);
            var full = Mathf.Max(0f, FullRateRange.Value);
            // FarRange is raised to at least FullRateRange. For example, full 64 and far 32 give
            // far 64, so every Prioritized object past 64 m uses FarInterval.
            var far = Mathf.Max(full, FarRange.Value);
            _full2 = full * full;
            _far2 = far * far;
        }

        [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
        [HarmonyPostfix]
        private static void ZDOMan_CreateSyncList_Post(ZDOMan __instance, List<ZDO> toSync)
        {
            // _cur is non-null only when the prefix picked a peer, so bail-outs record nothing.
            if (_cur != null)
            {
                _cur.SyncList = toSync.Count;
                _cur.Scanned = SectorObjects(__instance).Count;
                ServerPerf.Get("sync.list").Add(
                    (Stopwatch.GetTimestamp() - _listStart) * 1000.0 / Stopwatch.Frequency);
                ServerPerf.Get("sync.listSize").Add(toSync.Count);
                ServerPerf.Get("sync.scanned").Add(_cur.Scanned);
            }
            _curPeer = null;
            _cur = null;
            _throttle = false;
        }

        private static bool ShouldSend(object peer, ZDO zdo)
        {
            // The first three checks copy the vanilla rules. No entry means the peer has never
            // received the object, so it is sent. A newer owner revision is always sent. A data
            // revision that is not newer is never sent.
            if (!_info(peer, zdo.m_uid, out var dataRev, out var ownerRev, out var syncTime)) return true;
            if (zdo.OwnerRevision > ownerRev) return true;
            if (zdo.DataRevision <= dataRev) return false;
            // peer != _curPeer guards against a call for some peer other than the one the prefix
            // set up; that call is answered without throttling.
            if (!_throttle || peer != _curPeer) return true;
            var d2 = (zdo.GetPosition() - _curPos).sqrMagnitude;
            if (d2 <= _full2) return true;
            if (zdo.GetPrefab() == PlayerPrefab || zdo.GetOwner() == _curUid) return true;
            if (PriorityContent.Is(zdo, zdo.Type == ZDO.ObjectType.Prioritized)) return true;
            // Objects of type Prioritized get MidInterval up to FarRange and FarInterval beyond
            // it; everything else gets StaticInterval, and shed level 3 doubles the result. With
            // the defaults, a Prioritized object 100 m away has d2 10000, which is past 4096 and
            // within 16384, so the interval is 0.1 s. If it was last synced 0.05 s ago, it is
            // deferred and counted.
            var interval = (zdo.Type == ZDO.ObjectType.Prioritized
                ? (d2 <= _far2 ? MidInterval.Value : FarInterval.Value)
                : StaticInterval.Value) * (ServerLean.ShedLevel >= 3 ? 2f : 1f);
            if (_now - syncTime >= interval) return true;
            _cur.Deferred++;
            DeferredTotal++;
            return false;
        }

        /// <summary>
        /// Unlike the per-peer counters, Tick does not reset this running total; Snapshot reports
        /// it.
        /// </summary>
        public static long DeferredTotal;

        /// <summary>Reads a peer's PeerZDOInfo for one object without copying the struct; the field layout is
        /// looked up rather than hard coded, and a mismatch leaves the game in Valheim's hands.</summary>
        private static InfoFn _info;

        /// <summary>
        /// The emitted method casts the object to ZDOPeer, calls TryGetValue on its m_zdos
        /// dictionary, writing into a local of the PeerZDOInfo struct, and returns false when the
        /// id is absent. Otherwise it copies three fields through the byref arguments and returns
        /// true. Passing typeof(ZDOMan) as owner with skipVisibility true lets it reach the private
        /// nested types and fields. Any reflection exception yields null, which turns the feature
        /// off.
        /// </summary>
        private static InfoFn BuildInfo()
        {
            try
            {
                var infoType = AccessTools.Inner(PeerType, "PeerZDOInfo");
                var zdosField = AccessTools.Field(PeerType, "m_zdos");
                var dataField = AccessTools.Field(infoType, "m_dataRevision");
                var ownerField = AccessTools.Field(infoType, "m_ownerRevision");
                var syncField = AccessTools.Field(infoType, "m_syncTime");
                var tryGet = zdosField.FieldType.GetMethod("TryGetValue");
                // The field types are checked because the Stind_I4, Stind_I2 and Stind_R4 stores
                // below write exactly 4, 2 and 4 bytes.
                if (dataField.FieldType != typeof(uint) || ownerField.FieldType != typeof(ushort)
                    || syncField.FieldType != typeof(float) || tryGet == null) return null;
                var method = new DynamicMethod("ValheimMMO_PeerZdoInfo", typeof(bool),
                    new[] { typeof(object), typeof(ZDOID), typeof(uint).MakeByRefType(),
                        typeof(ushort).MakeByRefType(), typeof(float).MakeByRefType() }, typeof(ZDOMan), true);
                var il = method.GetILGenerator();
                var info = il.DeclareLocal(infoType);
                var found = il.DefineLabel();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, PeerType);
                il.Emit(OpCodes.Ldfld, zdosField);
                il.Emit(OpCodes.Ldarg_1);
                // The struct's address is passed as TryGetValue's out argument, so the dictionary
                // fills the local directly.
                il.Emit(OpCodes.Ldloca_S, info);
                il.Emit(OpCodes.Callvirt, tryGet);
                il.Emit(OpCodes.Brtrue_S, found);
                il.Emit(OpCodes.Ldc_I4_0);
                il.Emit(OpCodes.Ret);
                il.MarkLabel(found);
                il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Ldloca_S, info);
                il.Emit(OpCodes.Ldfld, dataField);
                // Stind_I4 stores the uint's 4 bytes unchanged; signedness does not matter for a
                // store.
                il.Emit(OpCodes.Stind_I4);
                il.Emit(OpCodes.Ldarg_3);
                il.Emit(OpCodes.Ldloca_S, info);
                il.Emit(OpCodes.Ldfld, ownerField);
                il.Emit(OpCodes.Stind_I2);
                il.Emit(OpCodes.Ldarg_S, (byte)4);
                il.Emit(OpCodes.Ldloca_S, info);
                il.Emit(OpCodes.Ldfld, syncField);
                il.Emit(OpCodes.Stind_R4);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Ret);
                return (InfoFn)method.CreateDelegate(typeof(InfoFn));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("NetInterest: could not read Valheim's sync bookkeeping: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The peer that SendRoom and Sent charge for the send now in progress; it is null outside
        /// a send.
        /// </summary>
        private static PeerNet _sending;

        [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
        [HarmonyPrefix]
        private static void ZDOMan_SendZDOs_Pre(ZDOMan __instance, object peer)
        {
            _sending = null;
            if (!Active || NetPeerOf == null) return;
            var net = NetPeerOf(peer);
            // Peers without a socket are skipped, because the queue size below needs one.
            if (net == null || net.m_socket == null) return;
            _sending = Of(net);
            _sending.Sends++;
            _sentBefore = ZdosSent(__instance);
            // SendRoom adds the tokens to this queue size, captured before anything is sent.
            _sendQueue = net.m_socket.GetSendQueueSize();
        }

        internal static void SetSending(PeerNet p) { _sending = p; }

        [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
        [HarmonyPostfix]
        private static void ZDOMan_SendZDOs_Post(ZDOMan __instance)
        {
            if (_sending != null) _sending.Zdos += ZdosSent(__instance) - _sentBefore;
            _sending = null;
        }

        /// <summary>
        /// PeerInfo calls _info without a null check, so callers test Ready first.
        /// </summary>
        internal static bool Ready => _info != null && NetPeerOf != null;

        internal static bool PeerInfo(object peer, ZDOID id, out uint data, out ushort owner, out float syncTime)
        {
            return _info(peer, id, out data, out owner, out syncTime);
        }

        /// <summary>
        /// Does the same as the SendZDOs prefix, with the queue size supplied by the caller; pair
        /// it with EndSend so that later Sent calls stop charging this peer.
        /// </summary>
        internal static PeerNet BeginSend(ZNetPeer net, int queue)
        {
            _sending = Of(net);
            _sending.Sends++;
            _sendQueue = queue;
            return _sending;
        }

        internal static void EndSend() { _sending = null; }

        public static int QueueLimit()
        {
            var kb = SendQueueKB != null ? SendQueueKB.Value : 64;
            // The value is clamped to 10 through 1024 KB and converted to bytes: the default 64
            // gives 65536. Before Bind it also gives 64 KB.
            return Mathf.Clamp(kb, 10, 1024) * 1024;
        }

        /// <summary>Send queue room for the peer being sent to: a token bucket at PeerUploadKBps lowers the limit.</summary>
        public static int SendRoom(int limit)
        {
            var kbps = PeerUploadKBps != null ? PeerUploadKBps.Value : 0;
            if (kbps <= 0 || _sending == null) return limit;
            // Example: a 100 KB/s cap is 102400 bytes per second, so a new bucket starts at 51200,
            // and 0.1 s later an empty bucket holds 10240.
            var cap = kbps * 1024f;
            var now = Time.time;
            // A Tokens value of negative infinity marks a bucket not yet started, which begins half
            // full. The bucket never holds more than half a second of the cap.
            if (float.IsNegativeInfinity(_sending.Tokens)) _sending.Tokens = cap * 0.5f;
            else _sending.Tokens = Mathf.Min(cap * 0.5f, _sending.Tokens + cap * (now - _sending.TokensAt));
            _sending.TokensAt = now;
            // The room is the current queue plus the tokens. With queue 20000, tokens 10240 and
            // limit 65536, the result is 30240, and the send counts as capped.
            var spend = _sendQueue + (int)_sending.Tokens;
            if (spend < limit)
            {
                _sending.Capped++;
                return spend;
            }
            return limit;
        }

        public static void Sent(int raw, int sent)
        {
            if (_sending == null) return;
            _sending.RawBytes += raw;
            _sending.SentBytes += sent;
            // Sent bytes come out of the bucket only after it has started. Tokens can go negative,
            // which shrinks the room below the queue until refills catch up.
            if (!float.IsNegativeInfinity(_sending.Tokens)) _sending.Tokens -= sent;
        }

        public static long UidOf(object zdoPeer)
        {
            // Returns 0 when the peer field could not be found or no peer is given.
            if (NetPeerOf == null || zdoPeer == null) return 0L;
            return NetPeerOf(zdoPeer)?.m_uid ?? 0L;
        }

        private static PeerNet Of(ZNetPeer net)
        {
            // A peer gets an entry the first time it is seen; its name is refreshed on every call.
            if (!Peers.TryGetValue(net.m_uid, out var p))
                Peers[net.m_uid] = p = new PeerNet();
            p.Name = net.m_playerName;
            return p;
        }

        /// <summary>
        /// The raw counters grow during sends and Tick turns them into the matching PerSec fields.
        /// SyncList and Scanned hold the last list built; Tokens and TokensAt are the upload
        /// bucket.
        /// </summary>
        public class PeerNet
        {
            public string Name;
            public int Zdos;
            public int RawBytes;
            public int SentBytes;
            public int Deferred;
            public int Sends;
            public int Capped;
            public int ZdosPerSec, RawPerSec, SentPerSec, DeferredPerSec;
            public int SendsPerSec, CappedPerSec;
            public int SyncList;
            public int Scanned;
            public float TokensAt;
            /// <summary>
            /// Negative infinity means the bucket has not started; see SendRoom.
            /// </summary>
            public float Tokens = float.NegativeInfinity;
        }

        /// <summary>Once a second: turns the counters into per second rates and drops peers no longer connected.</summary>
        public static void Tick()
        {
            if (!Active || Time.unscaledTime < _nextSample) return;
            // _nextSample - 1 is the time of the previous sample, so the window is the real time
            // since then. A Tick at 11.3 with the previous sample at 10.0 divides by 1.3.
            var window = Mathf.Max(0.5f, Time.unscaledTime - (_nextSample - 1f));
            _nextSample = Time.unscaledTime + 1f;
            foreach (var p in Peers.Values)
            {
                p.ZdosPerSec = (int)(p.Zdos / window);
                p.RawPerSec = (int)(p.RawBytes / window);
                p.SentPerSec = (int)(p.SentBytes / window);
                p.DeferredPerSec = (int)(p.Deferred / window);
                p.SendsPerSec = (int)(p.Sends / window);
                p.CappedPerSec = (int)(p.Capped / window);
                p.Zdos = p.RawBytes = p.SentBytes = p.Deferred = p.Sends = p.Capped = 0;
            }
            var live = new System.Collections.Generic.HashSet<long>();
            foreach (var peer in ZNet.instance.GetPeers()) live.Add(peer.m_uid);
            // The uids returned by LoadTest.NetPeerUids are kept as well, so their stats survive
            // pruning.
            live.UnionWith(LoadTest.NetPeerUids());
            // The keys are copied with ToList first, because a Dictionary cannot be changed while
            // it is being enumerated.
            foreach (var uid in Peers.Keys.Where(k => !live.Contains(k)).ToList()) Peers.Remove(uid);
        }

        private static float _nextSample;

        public static object Snapshot()
        {
            // The totals sum the last per second rates of every tracked peer; active shows whether
            // the revision reader was built.
            return new
            {
                active = _info != null,
                distanceRates = DistanceRates?.Value ?? false,
                fullRange = FullRateRange?.Value ?? 0f,
                farRange = FarRange?.Value ?? 0f,
                midInterval = MidInterval?.Value ?? 0f,
                farInterval = FarInterval?.Value ?? 0f,
                staticInterval = StaticInterval?.Value ?? 0f,
                peerUploadKBps = PeerUploadKBps?.Value ?? 0,
                sendQueueKB = SendQueueKB?.Value ?? 64,
                deferredTotal = DeferredTotal,
                total = new { zdosPerSec = Peers.Values.Sum(p => p.ZdosPerSec), rawPerSec = Peers.Values.Sum(p => p.RawPerSec),
                    sentPerSec = Peers.Values.Sum(p => p.SentPerSec), deferredPerSec = Peers.Values.Sum(p => p.DeferredPerSec) },
                peers = Peers.Select(kv => new { uid = kv.Key, name = kv.Value.Name,
                    zdosPerSec = kv.Value.ZdosPerSec, rawPerSec = kv.Value.RawPerSec, sentPerSec = kv.Value.SentPerSec,
                    deferredPerSec = kv.Value.DeferredPerSec, sendsPerSec = kv.Value.SendsPerSec, cappedPerSec = kv.Value.CappedPerSec,
                    syncList = kv.Value.SyncList, scanned = kv.Value.Scanned
                }).ToArray()
            };
        }
    }
}
