/*
 * On a dedicated server, Harmony prefixes replace ZPackage's float, double, Vector3 and Quaternion
 * writes with direct writes of each value's raw bits through the package's BinaryWriter. They also
 * replace Utils.ChebyshevDistance with a plain three-axis maximum. Tick rereads the config on each
 * call and sets _on, which every prefix reads; while it is false, each prefix returns true and the
 * game's own method runs. Tick also applies Physics.reuseCollisionCallbacks, but only when the
 * wanted value changes. Check writes the same random values both ways and counts differences in
 * bytes and distances.
 */
using System;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using Splatform;

namespace ValheimMMO.Server
{
[HarmonyPatch]
public static class GarbageFixes
{
    /// <summary>
    /// Both fields share offset 0, so reading U yields the float's exact bits, NaN payloads
    /// included, without a byte array.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct FloatBits { [FieldOffset(0)] public float F; [FieldOffset(0)] public uint U; }

    [StructLayout(LayoutKind.Explicit)]
    private struct DoubleBits { [FieldOffset(0)] public double D; [FieldOffset(0)] public ulong U; }

    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> ReuseCollision;
    private static volatile bool _on;
    /// <summary>
    /// The last value given to Physics, starting at false, so the property is written only on a
    /// change.
    /// </summary>
    private static bool _reuseSet;

    public static void Bind(ConfigFile config)
    {
        Enabled = ServerConfig.Bind(config, "Performance", "GarbageFixes", true,
            "Write numbers into network packages, and measure distances, without the temporary arrays "
            + "Valheim makes (identical bytes and results; less garbage, fewer collection stops). "
            + "Dedicated server");
        ReuseCollision = ServerConfig.Bind(config, "Performance", "ReuseCollisionCallbacks", true,
            "Unity reuses one Collision object for all collision callbacks instead of a new one each "
            + "(the game's handlers keep none). Needs GarbageFixes. Dedicated server");
    }

    public static void Tick()
    {
        // All three must hold: the setting is on, ZNet exists, and the server is dedicated.
        bool on = Enabled != null && Enabled.Value && ZNet.instance != null && ZNet.instance.IsDedicated();
        _on = on;
        bool reuse = on && ReuseCollision.Value;
        if (reuse == _reuseSet) return;
        _reuseSet = reuse;
        Physics.reuseCollisionCallbacks = reuse;
    }

    public static bool On => _on;

    /// <summary>
    /// A compiled accessor to ZPackage's private writer, built once rather than looked up by
    /// reflection on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZPackage, System.IO.BinaryWriter> WriterOf =
        AccessTools.FieldRefAccess<ZPackage, System.IO.BinaryWriter>("m_writer");

    /// <summary>
    /// BinaryWriter.Write(uint) emits four little-endian bytes, the same as Write(float) gives for
    /// those bits.
    /// </summary>
    private static void Put(System.IO.BinaryWriter w, float f)
    {
        var bits = new FloatBits { F = f };
        w.Write(bits.U);
    }

    /// <summary>
    /// Returning false skips the game's method, since the bytes are already written.
    /// </summary>
    [HarmonyPatch(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(float) })]
    [HarmonyPrefix] private static bool Write_Float(ZPackage __instance, float data)
    {
        if (!_on) return true;
        Put(WriterOf(__instance), data);
        return false;
    }

    [HarmonyPatch(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(double) })]
    [HarmonyPrefix] private static bool Write_Double(ZPackage __instance, double data)
    {
        if (!_on) return true;
        var bits = new DoubleBits { D = data };
        WriterOf(__instance).Write(bits.U);
        return false;
    }

    [HarmonyPatch(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(Vector3) })]
    [HarmonyPrefix] private static bool Write_Vector3(ZPackage __instance, Vector3 v3)
    {
        if (!_on) return true;
        var w = WriterOf(__instance);
        Put(w, v3.x); Put(w, v3.y); Put(w, v3.z);
        return false;
    }

    [HarmonyPatch(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(Quaternion) })]
    [HarmonyPrefix] private static bool Write_Quaternion(ZPackage __instance, Quaternion q)
    {
        if (!_on) return true;
        var w = WriterOf(__instance);
        Put(w, q.x); Put(w, q.y); Put(w, q.z); Put(w, q.w);
        return false;
    }

    /// <summary>
    /// For a=(0,0,0) and b=(3,-5,2), m becomes 3, then 5, and stays 5. A NaN on x gives NaN, while
    /// a NaN on y or z is skipped because comparisons with NaN are false.
    /// </summary>
    [HarmonyPatch(typeof(Utils), nameof(Utils.ChebyshevDistance), new[] { typeof(Vector3), typeof(Vector3) })]
    [HarmonyPrefix] private static bool Chebyshev(Vector3 a, Vector3 b, ref float __result)
    {
        if (!_on) return true;
        float m = Mathf.Abs(a.x - b.x);
        float t = Mathf.Abs(a.y - b.y); if (t > m) m = t;
        t = Mathf.Abs(a.z - b.z); if (t > m) m = t;
        __result = m;
        return false;
    }

    public static object Check(int n)
    {
        // The fixed seed makes every run test the same cases. Every seventh float, starting at
        // i=0, is NaN.
        var rng = new System.Random(12345);
        int bytesBad = 0, distBad = 0;
        bool prev = _on;
        for (int i = 0; i < n; i++)
        {
            float f = (i % 7 == 0) ? float.NaN : (float)((rng.NextDouble() - 0.5) * 1e6);
            double d = (rng.NextDouble() - 0.5) * 1e12;
            var v = new Vector3((float)rng.NextDouble() * 100f, -(float)rng.NextDouble(), f);
            var q = new Quaternion(v.x, v.y, 0f, 1f);

            var a = new ZPackage();
            var b = new ZPackage();
            try
            {
                // With _on false the prefixes fall through to the game's writes, and with it true
                // they use the direct path. The finally block restores the previous setting.
                _on = false; a.Write(f); a.Write(d); a.Write(v); a.Write(q);
                _on = true;  b.Write(f); b.Write(d); b.Write(v); b.Write(q);
            }
            finally { _on = prev; }

            var ab = a.GetArray();
            var bb = b.GetArray();
            bool eq = ab.Length == bb.Length;
            for (int k = 0; eq && k < ab.Length; k++) eq = ab[k] == bb[k];
            if (!eq) bytesBad++;

            // v2 swaps x and z of v, so the y difference is 0. Equals counts NaN as equal to NaN.
            var v2 = new Vector3(f, v.y, v.x);
            float expect = Mathf.Max(Mathf.Abs(v2.x - v.x), Mathf.Abs(v2.y - v.y), Mathf.Abs(v2.z - v.z));
            float got = Utils.ChebyshevDistance(v2, v);
            if (!expect.Equals(got)) distBad++;
        }
        // active reports _on after it was restored.
        return new { cases = n, write_mismatches = bytesBad, dist_mismatches = distBad, active = _on };
    }
}
}
