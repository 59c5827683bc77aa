// Stand-in for the game's SyncedList (a list of ids kept in a text file: admins, bans, permitted).
using System;
using System.Collections.Generic;
using System.IO;

public class SyncedList
{
    public FileHelpers.FileLocation m_fileLocation;
    public DateTime m_lastLoadDate = DateTime.MinValue;
    public List<string> m_list = new List<string>();

    public SyncedList(FileHelpers.FileLocation fileLocation, string defaultFileComment)
    {
        m_fileLocation = fileLocation;
        Load();
    }

    public List<string> GetList()
    {
        Load();
        return new List<string>(m_list);
    }

    public int Count() => m_list.Count;

    public bool Contains(string s)
    {
        Load();
        return m_list.Contains(s);
    }

    public void Add(string s)
    {
        if (m_list.Contains(s)) return;
        m_list.Add(s);
        Save();
    }

    public void Remove(string s)
    {
        if (m_list.Remove(s)) Save();
    }

    /// <summary>Re-reads the file when it changed since the last read.</summary>
    public void Load()
    {
        string path = m_fileLocation?.m_path;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        DateTime written = File.GetLastWriteTimeUtc(path);
        if (written <= m_lastLoadDate) return;
        m_lastLoadDate = written;
        m_list.Clear();
        foreach (string line in File.ReadAllLines(path))
        {
            string s = line.Trim();
            if (s.Length == 0 || s.StartsWith("/")) continue;
            m_list.Add(s);
        }
    }

    public void Save()
    {
        string path = m_fileLocation?.m_path;
        if (string.IsNullOrEmpty(path)) return;
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllLines(path, m_list);
        m_lastLoadDate = File.GetLastWriteTimeUtc(path);
    }
}
