// Stand-in for the game's Utils (small helpers: flat distances, prefab names, compression, uids).
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    private static readonly System.Random s_uidRandom = new System.Random();

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float ChebyshevDistance(Vector3 a, Vector3 b)
        => Mathf.Max(Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y)), Mathf.Abs(a.z - b.z));

    /// <summary>The prefab name of an instance: the name up to the first '(' or ' ' ("Boar(Clone)" gives "Boar").</summary>
    public static string GetPrefabName(this GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        if (name == null) return null;
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static Camera GetMainCamera() => Camera.main;

    public static byte[] Compress(byte[] inputArray)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, System.IO.Compression.CompressionLevel.Fastest))
            gzip.Write(inputArray, 0, inputArray.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using var input = new MemoryStream(inputArray);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }

    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>A random non-zero 64-bit id.</summary>
    public static long GenerateUID()
    {
        var bytes = new byte[8];
        long uid;
        do
        {
            lock (s_uidRandom) s_uidRandom.NextBytes(bytes);
            uid = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
        } while (uid == 0L);
        return uid;
    }

    public static int CompareFloats(float a, float b) => a.CompareTo(b);

    public static float LerpStep(float l, float h, float v) => Mathf.Clamp01((v - l) / (h - l));

    /// <summary>Moves a panel back inside the screen.</summary>
    public static void ClampUIToScreen(RectTransform transform)
    {
        var corners = new Vector3[4];
        transform.GetWorldCorners(corners);
        float dx = 0f, dy = 0f;
        if (corners[0].x < 0f) dx = -corners[0].x;
        else if (corners[2].x > Screen.width) dx = Screen.width - corners[2].x;
        if (corners[0].y < 0f) dy = -corners[0].y;
        else if (corners[2].y > Screen.height) dy = Screen.height - corners[2].y;
        if (dx != 0f || dy != 0f) transform.position += new Vector3(dx, dy, 0f);
    }
}
