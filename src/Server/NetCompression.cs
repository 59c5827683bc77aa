using ValheimMMO;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;

namespace ValheimMMO.Server {
  /// <summary>
  /// Compress world-object syncing (ZDO data).
  ///
  /// Outbound ZDOData packages are compressed for peers that announced they can decompress
  /// them; all other peers get the plain package.
  ///
  /// The receiver decompresses and hands the package to ZDOMan's normal RPC_ZDOData.
  /// </summary>
  [HarmonyPatch]
  public static class NetCompression {
    public static long RawBytes;
    public static long SentBytes;
    const string Hello = "ValheimMMO_Zip"; // sent by the client to let the server know it can decompress
    const string Data = "ValheimMMO_ZDOz";

    // Only ZDO syncing is wrapped; only work on data big enough to show benefit.
    const int MinSize = 256;

    static readonly HashSet<ZRpc> Supported = new HashSet<ZRpc>();
    static readonly System.Reflection.MethodInfo RpcZdoData =
      AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData");
    static readonly object[] Args = new object[2];

    [HarmonyPatch(typeof(ZDOMan), "AddPeer")]
    [HarmonyPostfix]
    static void ZDOMan_AddPeer(ZDOMan __instance, ZNetPeer netPeer) {
      ZRpc rpc = netPeer.m_rpc;
      // Both sides can receive compressed ZDO data.
      rpc.Register<ZPackage>(Data, (r, pkg) => {
        pkg.Decompress();
        Args[0] = r;
        Args[1] = pkg;
        // The unpacked package goes, with its sender, to ZDOMan's own handler by reflection.
        RpcZdoData.Invoke(__instance, Args);
      });
      // The server records which peers can decompress; a client announces itself.
      if (ZNet.instance != null && ZNet.instance.IsServer()) {
        rpc.Register(Hello, (r) => Supported.Add(r));
      } else {
        rpc.Invoke(Hello);
      }
    }
    /// <summary>
    /// Dropping the rpc on disconnect keeps Supported from holding peers that have left.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "RemovePeer")]
    [HarmonyPostfix]
    static void ZDOMan_RemovePeer(ZNetPeer netPeer) { Supported.Remove(netPeer.m_rpc); }

    [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.Invoke), new Type[] { typeof(string), typeof(object[]) })]
    [HarmonyPrefix]
    static bool ZRpc_Invoke(ZRpc __instance, string method, object[] parameters) {
      // Only a ZDOData call with a single ZPackage is handled. Every other call passes through,
      // including the Invoke of Data below, which re-enters this prefix.
      if (method != "ZDOData" || parameters == null || parameters.Length != 1 ||
          !(parameters[0] is ZPackage package)) return true;
      int size = package.Size();
      // Packages under 256 bytes, and peers that never announced support, get the plain send.
      if (size < MinSize || !Supported.Contains(__instance)) {
        // Plain payloads are counted too.
        NetInterest.Sent(size, size);
        return true; // send as usual
      }
      // Hand the bytes to ServerLean's compressor when it accepts them; the size is estimated from the running ratio.
      if (ServerLean.TryZipAsync(__instance, package.GetArray())) {
        // Counted at the running ratio clamped to 0.05..1.0, so 1000 bytes at ratio 0.3 count as
        // 300. Before any bytes are sent the ratio is 1.0.
        NetInterest.Sent(size, (int)(size * Math.Max(0.05, Math.Min(1.0, Ratio))));
        // Returning false drops the original send. SendZipped sends the compressed bytes later.
        return false;
      }
      // Otherwise compress inline on this thread.
      long t0 = Stopwatch.GetTimestamp();
      ZPackage zipped = new ZPackage(package.GetCompressed());
      var perf = ServerPerf.Get("sync.compress");
      perf.Add((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
      // These totals drive Ratio.
      RawBytes += size; SentBytes += zipped.Size();
      NetInterest.Sent(size, zipped.Size());
      __instance.Invoke(Data, zipped);
      return false; // original one never sent
    }

    /// <summary>Send a package already compressed on the compressor thread.</summary>
    public static void SendZipped(ZRpc rpc, byte[] zipped, int rawSize) {
      if (ZNet.instance == null) return;
      bool stillConnected = false;
      foreach (var peer in ZNet.instance.GetPeers())
        if (ReferenceEquals(peer.m_rpc, rpc)) { stillConnected = true; break; }
      if (!stillConnected) return; // peer left while the package was compressing
      RawBytes += rawSize; SentBytes += zipped.Length;
      rpc.Invoke(Data, new ZPackage(zipped));
    }

    public static double Ratio { get { return RawBytes <= 0 ? 1.0 : (double)SentBytes / RawBytes; } }
  }
}
