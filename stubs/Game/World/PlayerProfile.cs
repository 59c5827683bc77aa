// Stand-in for the game's PlayerProfile (a character's save: name, id, spawn and logout points,
// map data). Save writes its name, id and player data to characters/<file>.fch under the game's
// data folder; Load reads them back.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class PlayerProfile
{
    public string m_filename = "";
    public string m_playerName = "";
    public long m_playerID;
    public byte[] m_playerData;
    public byte[] m_mapData;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public bool m_firstSpawn = true;
    public bool m_haveLogoutPoint;
    public Vector3 m_logoutPoint;
    public bool m_haveDeathPoint;
    public Vector3 m_deathPoint;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_customSpawnPoint;
    public Vector3 m_homePoint;
    public long m_dateCreated;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "";
        m_playerName = filename ?? "Stranger";
        m_fileSource = fileSource;
        m_playerID = Utils.GenerateUID();
        m_dateCreated = System.DateTime.Now.Ticks;
    }

    public static string GetCharacterFolder() => Path.Combine(Application.persistentDataPath, "characters");

    public string GetPath() => Path.Combine(GetCharacterFolder(), m_filename + ".fch");

    /// <summary>The character files of this game folder, by file name.</summary>
    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var profiles = new List<PlayerProfile>();
        if (!Directory.Exists(GetCharacterFolder())) return profiles;
        foreach (string file in Directory.GetFiles(GetCharacterFolder(), "*.fch"))
        {
            var profile = new PlayerProfile(Path.GetFileNameWithoutExtension(file));
            if (profile.Load()) profiles.Add(profile);
        }
        profiles.Sort((a, b) => string.CompareOrdinal(a.m_filename, b.m_filename));
        return profiles;
    }

    public bool Load()
    {
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(GetPath())) return m_playerData != null;
        var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
        m_playerName = pkg.ReadString();
        m_playerID = pkg.ReadLong();
        m_firstSpawn = pkg.ReadBool();
        byte[] data = pkg.ReadByteArray();
        m_playerData = data.Length > 0 ? data : null;
        return true;
    }

    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return false;
        var pkg = new ZPackage();
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_firstSpawn);
        pkg.Write(m_playerData ?? new byte[0]);
        Directory.CreateDirectory(GetCharacterFolder());
        File.WriteAllBytes(GetPath(), pkg.GetArray());
        return true;
    }

    public void SavePlayerData(Player player)
    {
        if (player == null) return;
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives a (newly spawned) player the saved character data, when there is any.</summary>
    public void LoadPlayerData(Player player)
    {
        if (player == null || m_playerData == null) return;
        player.Load(new ZPackage(m_playerData));
    }

    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer != null) SetLogoutPoint(Player.m_localPlayer.transform.position);
    }

    public string GetName() => m_playerName;

    public void SetName(string name) => m_playerName = name;

    public long GetPlayerID() => m_playerID;

    public string GetFilename() => m_filename;

    public byte[] GetMapData() => m_mapData;

    public void SetMapData(byte[] data) => m_mapData = data;

    public bool HaveLogoutPoint() => m_haveLogoutPoint;

    public Vector3 GetLogoutPoint() => m_logoutPoint;

    public void SetLogoutPoint(Vector3 point)
    {
        m_haveLogoutPoint = true;
        m_logoutPoint = point;
    }

    public void ClearLoguoutPoint() => m_haveLogoutPoint = false;

    public bool HaveDeathPoint() => m_haveDeathPoint;

    public Vector3 GetDeathPoint() => m_deathPoint;

    public void SetDeathPoint(Vector3 point)
    {
        m_haveDeathPoint = true;
        m_deathPoint = point;
    }

    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;

    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_haveCustomSpawnPoint = true;
        m_customSpawnPoint = point;
    }

    public Vector3 GetHomePoint() => m_homePoint;

    public void SetHomePoint(Vector3 point) => m_homePoint = point;
}
