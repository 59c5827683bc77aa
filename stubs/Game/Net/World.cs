// Stand-in for the game's World (the record of one world: name, seed, uid and where its files are).
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public string m_fileName = "";

    public World() { }

    public World(string name, string seed)
    {
        m_name = name;
        m_fileName = name;
        m_seedName = seed;
        m_seed = string.IsNullOrEmpty(seed) ? 0 : seed.GetStableHashCode();
        m_uid = name.GetStableHashCode() + Utils.GenerateUID();
    }

    public static string GetSaveDirectory(FileHelpers.FileSource fileSource)
        => Path.Combine(Application.persistentDataPath, fileSource == FileHelpers.FileSource.Legacy ? "worlds" : "worlds_local");

    public string GetRootPath(FileHelpers.FileSource fileSource) => Path.Combine(GetSaveDirectory(fileSource), m_fileName);

    public string GetDBPath() => GetRootPath(m_fileSource) + ".db";

    public string GetMetaPath() => GetRootPath(m_fileSource) + ".fwl";

    /// <summary>A random seed text for a new world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GenerateSeed()
    {
        const string letters = "abcdefghijklmnpqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ023456789";
        var rnd = new System.Random();
        var chars = new char[10];
        for (int i = 0; i < chars.Length; i++) chars[i] = letters[rnd.Next(letters.Length)];
        return new string(chars);
    }

    /// <summary>The world of this name from its meta file, or a new one with a fresh seed.</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        World world = new World(name, "") { m_fileSource = source };
        string meta = world.GetMetaPath();
        if (File.Exists(meta))
        {
            try
            {
                ZPackage pkg = new ZPackage(File.ReadAllBytes(meta));
                world.m_name = pkg.ReadString();
                world.m_seedName = pkg.ReadString();
                world.m_seed = pkg.ReadInt();
                world.m_uid = pkg.ReadLong();
                world.m_worldGenVersion = pkg.ReadInt();
                return world;
            }
            catch (Exception e)
            {
                ZLog.LogWarning("Failed to read world meta " + meta + ": " + e.Message);
            }
        }
        world.m_seedName = GenerateSeed();
        world.m_seed = world.m_seedName.GetStableHashCode();
        world.SaveWorldMetaData(DateTime.Now);
        return world;
    }

    public void SaveWorldMetaData(DateTime now)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_name);
        pkg.Write(m_seedName);
        pkg.Write(m_seed);
        pkg.Write(m_uid);
        pkg.Write(m_worldGenVersion);
        string meta = GetMetaPath();
        Directory.CreateDirectory(Path.GetDirectoryName(meta));
        File.WriteAllBytes(meta, pkg.GetArray());
    }
}
