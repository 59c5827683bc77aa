// Stand-in for the game's Localization. Localize replaces each $token that has a word (AddWord; the
// stand-in content adds English words for its prefabs' names) and leaves the rest of the text as it is.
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
        // Each $token (letters, digits, '_') that has a word is replaced by it; others stay.
        var sb = new System.Text.StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            if (key.Length > 0 && m_translations.TryGetValue(key, out string word)) sb.Append(word);
            else sb.Append(text, i, end - i);
            i = end;
        }
        return sb.ToString();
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
