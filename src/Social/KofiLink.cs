using BepInEx.Configuration;
using ValheimMMO.Core;
using UnityEngine;

namespace ValheimMMO.Social
{
/// <summary>
/// Optional donate link for realms running the free server. No wallet, no purchase, no perk:
/// the page is voluntary, and the feature set never changes with a payment. Empty to hide it.
/// </summary>
public static class KofiLink
{
    private static ConfigEntry<string> _url;

    /// <summary>The explanation every tip surface prints; keep it truthful: voluntary, no perks.</summary>
    public const string Blurb = "A voluntary tip toward development and the server's costs. " +
        "It buys nothing in the game, and the realm stays free for everyone.";

    public static void Bind(ConfigFile config)
    {
        // Bound through ServerConfig, so the value may come from the server. Url filters it.
        _url = ServerConfig.Bind(config, "Support", "KofiUrl", "https://ko-fi.com/dalromex",
            "Ko-fi page players can open from the Settings tab and /kofi (only an https://ko-fi.com/ page; empty: hidden)");
    }

    public static string Url
    {
        get
        {
            // An empty or missing value, or one failing the check below, yields null, which hides
            // every tip surface.
            string u = _url?.Value?.Trim() ?? "";
            // Only Ko-fi pages, since this value can come from the server's config
            if (!u.StartsWith("https://ko-fi.com/") || u.IndexOf(' ') >= 0 || u.IndexOf('"') >= 0) return null;
            return u;
        }
    }

    /// <summary>Opens the page in the browser; the returned URL is what a check reads back without a browser.</summary>
    public static string Open(bool dryRun = false)
    {
        string u = Url;
        // Without a valid page nothing opens, and callers show the not-set-up message.
        if (u == null) return null;
        // dryRun returns the same URL without starting a browser.
        if (!dryRun) Application.OpenURL(u);
        return u;
    }

    public static void RegisterCommands()
    {
        new Terminal.ConsoleCommand("kofi", "- tip the realm on Ko-fi (opens your browser)",
            args =>
            {
                string u = Open();
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    u != null ? "Opening Ko-fi in your browser: thank you!" : "No support page is set up on this realm.");
                // The URL and Blurb are echoed to chat only when a page was opened.
                if (u != null && Chat.instance != null)
                    Chat.instance.AddString("<color=#ffd27a>Ko-fi</color>: " + u + "  " + Blurb);
            });
    }
}
}
