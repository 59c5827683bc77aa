/*
 * Measures round-trip time and frame rate between the server and its clients with four routed
 * RPCs. Every two seconds the server sends each ready peer a probe stamped with its own clock. The
 * client echoes the stamp back and adds its smoothed frame rate. The server turns the echo into an
 * RTT and replies with it and its average frame time in deciseconds. Tick must run every frame on
 * both sides: it keeps the client's frame-time average, registers the handlers on each new
 * routed-RPC instance and drops entries for departed peers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Every two seconds the server sends a routed-RPC echo to each client. It records the
    /// round-trip times and the frame rates that the clients report.
    /// </summary>
    public static class PingProbe
    {
        private const string ProbeRpc = "ValheimMMO_PingProbe";
        private const string EchoRpc = "ValheimMMO_PingEcho";
        private const string FpsRpc = "ValheimMMO_FpsReport";
        private const string InfoRpc = "ValheimMMO_PingInfo";
        private static float _frameTime;
        private const float Every = 2f;

        // Frame rates the clients report about themselves.
        private static readonly Dictionary<long, int> Fps = new Dictionary<long, int>();

        /// <summary>
        /// Frame rates set locally, keyed by m_uid. When an entry exists, it is used instead of
        /// the reported frame rate.
        /// </summary>
        public static readonly Dictionary<long, int> FpsOverride = new Dictionary<long, int>();

        /// <summary>
        /// The listed value: the local override if one exists, otherwise the reported frame rate.
        /// </summary>
        public static int FpsOf(long uid) =>
            FpsOverride.TryGetValue(uid, out int own) ? own :
            Fps.TryGetValue(uid, out int fps) ? fps : -1;

        // What the server measured, sent back with the echo.
        private static int _infoRtt = -1, _infoFrameDeci = -1;
        /// <summary>
        /// -100 keeps the 8-second freshness checks below failing until a real report arrives.
        /// </summary>
        private static float _infoAt = -100f; // stale until the first report

        /// <summary>
        /// A report older than 8 s, four probe intervals, counts as unknown and gives -1.
        /// </summary>
        public static int ServerRtt =>
            Time.realtimeSinceStartup - _infoAt < 8f ? _infoRtt : -1;

        /// <summary>
        /// E.g. 167 deciseconds per frame is returned as 16.7 ms.
        /// </summary>
        public static float ServerFrameMs =>
            Time.realtimeSinceStartup - _infoAt < 8f && _infoFrameDeci > 0 ? _infoFrameDeci / 10f : -1f;

        private static readonly Dictionary<long, int> Rtt = new Dictionary<long, int>();

        public static int Of(long uid) => Rtt.TryGetValue(uid, out int ms) ? ms : -1;

        private static int _serverFrameDeci;     // last interval's, deciseconds
        /// <summary>
        /// Compared by reference so the handlers are registered again whenever the game creates a
        /// new routed-RPC instance.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static float _next;

        public static void Tick()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                // Forgetting the registration ensures the next instance gets its handlers;
                // resetting _infoAt makes both server readings stale.
                _registeredOn = null;
                Rtt.Clear();
                Fps.Clear();
                _infoRtt = -1;
                _infoAt = -100f;
                return;
            }
            if (!ZNet.instance.IsServer())
            {
                // Smoothed frame time; the client reports it to the server as FPS.
                float frame = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 1f);
                // The weight is half the frame time, capped at 1. At 60 fps a frame shifts the
                // average by under 1 percent, while a 1 s hitch moves it halfway.
                _frameTime = _frameTime <= 0f
                    ? frame
                    : _frameTime + (frame - _frameTime) * Mathf.Min(1f, frame / 2f);
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                // Registered on both sides; each handler returns early on the side it does not
                // serve.
                _registeredOn.Register<double>(ProbeRpc, RPC_Probe);
                _registeredOn.Register<double>(EchoRpc, RPC_Echo);
                _registeredOn.Register<int>(FpsRpc, RPC_Fps);
                _registeredOn.Register<int, int>(InfoRpc, RPC_Info);
            }
            if (!ZNet.instance.IsServer() || Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + Every;
            // A failure stores 0, which ServerFrameMs treats as unknown.
            try { _serverFrameDeci = Mathf.RoundToInt(ServerPerf.FrameAvgMs * 10f); }
            catch (System.Exception) { _serverFrameDeci = 0; }
            var peers = ZNet.instance.GetPeers();
            foreach (ZNetPeer p in peers)
                if (p.IsReady())
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, ProbeRpc,
                        Time.realtimeSinceStartupAsDouble);
            // Entries for uids missing from the peer list are removed through a buffer, since a
            // dictionary cannot change while its keys are enumerated.
            _present.Clear();
            foreach (ZNetPeer p in peers) _present.Add(p.m_uid);
            _goneBuf.Clear();
            foreach (long uid in Rtt.Keys) if (!_present.Contains(uid)) _goneBuf.Add(uid);
            foreach (long uid in _goneBuf) Rtt.Remove(uid);
            _goneBuf.Clear();
            foreach (long uid in Fps.Keys) if (!_present.Contains(uid)) _goneBuf.Add(uid);
            foreach (long uid in _goneBuf) Fps.Remove(uid);
        }

        private static readonly HashSet<long> _present = new HashSet<long>();
        private static readonly List<long> _goneBuf = new List<long>();

        /// <summary>
        /// Client side: echoes the stamp and reports round(1 / frame time), e.g. 0.02 s gives 50;
        /// the report is skipped until a frame has been measured.
        /// </summary>
        private static void RPC_Probe(long sender, double sentAt)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, EchoRpc, sentAt);
            if (_frameTime > 0f)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, FpsRpc, Mathf.RoundToInt(1f / _frameTime));
        }

        private static void RPC_Fps(long sender, int fps)
        {
            // Reports outside 0 to 1000 are ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || fps < 0 || fps > 1000) return;
            Fps[sender] = fps;
        }

        private static void RPC_Echo(long sender, double sentAt)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            double ms = (Time.realtimeSinceStartupAsDouble - sentAt) * 1000.0;
            // Negative or over-10-second round trips are discarded without a reply.
            if (ms < 0 || ms > 10000) return;
            int rtt = (int)ms;
            Rtt[sender] = rtt;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoRpc, rtt, _serverFrameDeci);
        }

        /// <summary>
        /// Client side: stores the server's figures with the time received, which drives the
        /// staleness checks.
        /// </summary>
        private static void RPC_Info(long sender, int rtt, int frameDeci)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            _infoRtt = rtt;
            _infoFrameDeci = frameDeci;
            _infoAt = Time.realtimeSinceStartup;
        }
    }
}
