// Stand-in for the game's PlayerProfile (a character's save: name, id, spawn and logout points,
// map data). Kept in memory; Save writes nothing.
using System.Collections.Generic;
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

    public bool Load() => m_playerData != null;

    public bool Save() => true;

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
