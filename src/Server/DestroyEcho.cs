using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Server;

// Object deletions between server and clients.
//  - On the server, a client's deletion packet is copied before the game reads it and, once
//    applied, sent back to that client as a routed DestroyZDO.
//  - On a client, ids deleted in the last few seconds are remembered; if the same id is created
//    again by incoming ZDO data, it is destroyed again once that data has been applied.
[HarmonyPatch]
public static class DestroyEcho
{
    public static bool Enabled = true;

    public static bool Guard = true;

    // Deletions echoed by the server, and re-created objects a client destroyed again.
    public static long Echoed;
    public static long Refused;

    // Keys are UserID+Id.
    private static readonly Dictionary<Key, float> Deleted = new();
    private static readonly List<ZDOID> Made = new();
    private static readonly MethodInfo HandleDestroyed = AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO");

    private const float Remember = 10f;
    // Prune every `Remember` seconds instead of once per deletion.
    private static float _prune;

    private static float _touchUntil;
    private static int _touchN;
    // Test hook: delays a client's deletion packet on the server by this many milliseconds.
    public static float TestDelayMs;
    private static bool _replaying;

    private struct Key : IEquatable<Key>
    {
        public long User; public uint Id;
        public Key(ZDOID z) { User = z.UserID; Id = z.ID; }
        public bool Equals(Key o) => User == o.User && Id == o.Id;
        public override bool Equals(object o) => o is Key k && Equals(k);
        /// <summary>
        /// The user hash times 31 plus the id. The unchecked block lets overflow wrap instead of
        /// throwing in a checked build.
        /// </summary>
        public override int GetHashCode() => unchecked(User.GetHashCode() * 31) + (int)Id;
    }

    private sealed class HeldDelete
    {
        public float At;
        public long Sender;
        public byte[] Data;
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    [HarmonyPrefix]
    private static void ZDOMan_HandleDestroyedZDO(ZDOID uid)
    {
        // Only clients record deletions; the server echoes them instead.
        if (ZNet.instance == null || ZNet.instance.IsServer() || uid.IsNone()) return;
        try
        {
            float now = Time.time;
            Deleted[new Key(uid)] = now;
            // Pruning runs at most once per Remember seconds, so an entry can outlive Remember.
            // For example, deleted at t=1 after a prune at t=1, it is dropped by the prune at t=11
            // or later.
            if (now > _prune)
            {
                _prune = now + Remember;
                List<Key> done = new();
                foreach (KeyValuePair<Key, float> kv in Deleted) if (now - kv.Value > Remember) done.Add(kv.Key);
                foreach (Key k in done) Deleted.Remove(k);
            }
        }
        catch (Exception ex) { Deleted.Clear(); Plugin.Log.LogWarning("DestroyEcho: " + ex.Message); }
    }

    // An id deleted moments ago that comes back through CreateNewZDO is noted here and destroyed
    // again once RPC_ZDOData has finished with it.
    [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", typeof(ZDOID), typeof(Vector3), typeof(int))]
    [HarmonyPostfix]
    private static void ZDOMan_CreateNewZDO(ZDOID uid)
    {
        // The age check decides, so a stale entry that has not been pruned yet is ignored.
        if (!Guard || uid.IsNone() || !Deleted.TryGetValue(new Key(uid), out float at)
            || Time.time - at > Remember) return;
        Made.Add(uid);
    }

    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    [HarmonyPostfix]
    private static void ZDOMan_RPC_ZDOData(ZDOMan __instance)
    {
        if (Made.Count == 0) return;
        foreach (ZDOID uid in Made)
        {
            // Ids already gone again by the time the data is applied are skipped.
            if (__instance.GetZDO(uid) == null) continue;
            // Invoking the patched method re-enters the prefix above, which renews the id's
            // timestamp.
            HandleDestroyed.Invoke(__instance, new object[] { uid });
            Refused++;
        }
        // Cleared for skipped ids too, so each note covers one batch of incoming data only.
        Made.Clear();
    }

    // Test hook: keeps one ZDO dirty for the given number of seconds.
    public static void Touch(ZDOID id, float seconds)
    {
        _touch = id;
        _touchUntil = Time.time + seconds;
    }

    [HarmonyPatch(typeof(ZDOMan), "RPC_DestroyZDO")]
    [HarmonyPrefix]
    private static bool ZDOMan_RPC_DestroyZDO(long sender, ZPackage pkg, out byte[] __state)
    {
        __state = null;
        // Server only, and only for deletions sent by a client.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null
            || pkg == null) return true;
        // Sender 0 or the server's own session id is a local deletion, not a client's.
        if (sender == 0 || sender == ZDOMan.GetSessionID()) return true;
        // _replaying lets a held packet pass through this prefix again without being held a second
        // time.
        if (TestDelayMs > 0f && !_replaying)
        {
            Held.Add(new HeldDelete { At = Time.time + TestDelayMs / 1000f, Sender = sender, Data = pkg.GetArray() });
            // Returning false skips the game's handler. Update replays the copy later.
            return false;
        }
        // __state carries the bytes to the postfix; null there means no echo.
        if (Enabled) __state = pkg.GetArray(); // copied now, before the read leaves the package
        return true;
    }

    [HarmonyPatch(typeof(ZDOMan), "Update")]
    [HarmonyPostfix]
    private static void ZDOMan_Update(ZDOMan __instance)
    {
        // Test hook: keep one ZDO dirty while Touch's time runs.
        if (!_touch.IsNone())
        {
            if (Time.time > _touchUntil) _touch = ZDOID.None;
            else { ZDO t = __instance.GetZDO(_touch); if (t != null) t.Set("vmmo_test_touch", ++_touchN); }
        }
        // Held deletions are replayed through RPC_DestroyZDO once their delay has passed.
        for (int i = Held.Count - 1; i >= 0; i--)
        {
            if (Time.time < Held[i].At) continue;
            DestroyEcho.HeldDelete h = Held[i];
            Held.RemoveAt(i);
            _replaying = true;
            // A new package over the copied bytes reads from the start. The replay runs through
            // the patched method, so it is copied and echoed like a live packet.
            try { RpcDestroy.Invoke(__instance, new object[] { h.Sender, new ZPackage(h.Data) }); }
            finally { _replaying = false; }
        }
    }

    private static ZDOID _touch = ZDOID.None; // empty = off

    private static readonly List<DestroyEcho.HeldDelete> Held = new();
    private static readonly MethodInfo RpcDestroy = AccessTools.Method(typeof(ZDOMan), "RPC_DestroyZDO");
    [HarmonyPatch(typeof(ZDOMan), "RPC_DestroyZDO")]
    [HarmonyPostfix]
    private static void ZDOMan_RPC_DestroyZDO_Post(long sender, byte[] __state)
    {
        // A client that has disconnected since the packet arrived gets no echo.
        if (__state == null || ZNet.instance.GetPeer(sender) == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "DestroyZDO", new ZPackage(__state));
        Echoed++;
    }
}
