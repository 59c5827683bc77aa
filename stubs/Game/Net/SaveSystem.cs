// Stand-in for the game's SaveSystem (lists the saved player profiles).
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SaveSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var result = new List<PlayerProfile>();
        string dir = Path.Combine(Application.persistentDataPath, "characters_local");
        if (!Directory.Exists(dir)) return result;
        foreach (string file in Directory.GetFiles(dir, "*.fch"))
            result.Add(new PlayerProfile(Path.GetFileNameWithoutExtension(file), FileHelpers.FileSource.Local));
        return result;
    }
}
