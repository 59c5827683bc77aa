// Stand-in for the game's Localization. Localize returns the text unchanged (never null); words
// added with AddWord replace their $token.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string m_language = "English";

    public Localization()
    {
        SetupLanguage(m_language);
    }

    public bool SetupLanguage(string language)
    {
        m_language = language;
        return true;
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value)
    {
        if (key == null) return;
        m_translations.Remove(key);
        m_translations.Add(key, value);
    }

    public string Localize(string text)
    {
        if (text == null) return "";
        if (text.IndexOf('$') < 0 || m_translations.Count == 0) return text;
        // Longer keys first, so that "$a_b" is not cut by an "$a" key.
        foreach (var pair in m_translations.OrderByDescending(p => p.Key.Length))
        {
            string token = "$" + pair.Key;
            if (text.Contains(token)) text = text.Replace(token, pair.Value);
        }
        return text;
    }

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), words[i]);
        return text;
    }

}

/// <summary>Stand-in for the game's Localize component (localizes a text widget's contents).</summary>
public class Localize : MonoBehaviour
{
}
