/*
 * Serves the realm-wide looking-for-group chat. The server registers the request RPC and checks
 * each /lfg request against the feature switch, cleaning, mutes, the left-LFG state and a
 * per-sender cooldown. It then sends the text to online players, and clients print what arrives
 * into Log. ServerTick and Tick must run repeatedly, because they register handlers again whenever
 * a new ZRoutedRpc instance appears.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Party;

namespace ValheimMMO.Social
{
/// <summary>
/// The server LFG channel: /lfg sends one message to every player on the realm.
/// </summary>
public static class LfgChannel
{
    public const string LfgColor = "#ff8c5a";
    public static readonly List<string> Log = new List<string>();

    private const int MaxLength = 200;
    private const float Cooldown = 5f;
    /// <summary>
    /// Keyed by sender name, ignoring case, so "Bob" and "bob" share one cooldown; the value is the
    /// Time.time of that sender's last accepted message.
    /// </summary>
    private static readonly Dictionary<string, float> LastSaid = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    private static readonly Regex Tags = new Regex("<[^>]*>");

    /// <summary>Each peer registers on its own ZRoutedRpc; follows the current instance.</summary>
    private static ZRoutedRpc _serverOn, _clientOn;

    public static void ServerTick()
    {
        // A client, or a server whose RPC layer isn't up yet, registers nothing; state is only
        // cleared once ZNet itself is gone.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
        {
            // Out of a game: forget the registration and the cooldowns.
            if (ZNet.instance == null) { _serverOn = null; LastSaid.Clear(); }
            return;
        }
        // Registration happens once per RPC instance; a fresh instance after reconnecting
        // registers again.
        if (_serverOn == ZRoutedRpc.instance) return;
        _serverOn = ZRoutedRpc.instance;
        _serverOn.Register<string>("ValheimMMO_LfgReq", RPC_Say);
    }

    public static void Tick()
    {
        if (ZRoutedRpc.instance == null) { _clientOn = null; return; }
        if (_clientOn == ZRoutedRpc.instance) return;
        _clientOn = ZRoutedRpc.instance;
        // An empty name marks a notice from the server, printed without a speaker.
        _clientOn.Register<string, string>("ValheimMMO_LfgChat", (sender, name, text) =>
            ClientChat.Show(Log, LfgColor, string.IsNullOrEmpty(name) ? "[LFG] " + text : "[LFG] " + name + ": " + text));
    }

    public static void Say(string text)
    {
        text = (text ?? "").Trim();
        // A blank or whitespace-only /lfg shows usage locally and never reaches the server.
        if (text.Length == 0)
        {
            ClientChat.Show(Log, LfgColor, "[LFG] Usage: /lfg <text>, e.g. /lfg Tank LFG for the Elder");
            return;
        }
        if (ZRoutedRpc.instance == null) return;
        if (!FeatureSwitches.Lfg) { ClientChat.Show(Log, LfgColor, "[LFG] " + FeatureSwitches.Off("The LFG channel")); return; }
        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_LfgReq", text);
    }

    private static void RPC_Say(long sender, string text)
    {
        string from = ServerPlayers.NameOf(sender);
        // Requests from peers with no known player name are dropped without reply.
        if (string.IsNullOrEmpty(from)) return;
        if (!FeatureSwitches.Lfg)
        {
            ServerPlayers.Send(from, "ValheimMMO_LfgChat", "", FeatureSwitches.Off("The LFG channel"));
            return;
        }
        // Tags are stripped before cleaning and capping at 200 characters, so a message made only
        // of markup ends up empty and is dropped.
        text = ChatChannels.Clean(Tags.Replace(text ?? "", ""), false, MaxLength);
        if (text.Length == 0) return;
        if (ChatServer.IsMuted(from)) { ServerPlayers.Send(from, "ValheimMMO_LfgChat", "", "You are muted."); return; }
        if (ChatServer.HasLeft(from, "lfg")) { ServerPlayers.Send(from, "ValheimMMO_LfgChat", "", "You left LFG. Type /join lfg to use it again."); return; }
        // With the 5 second cooldown, messages at 12.0 and 15.5 give 3.5 < 5 and the second is
        // refused; one at 17.0 passes.
        if (LastSaid.TryGetValue(from, out float last) && Time.time - last < Cooldown)
        {
            ServerPlayers.Send(from, "ValheimMMO_LfgChat", "", "Wait a few seconds between LFG messages.");
            return;
        }
        // Only accepted messages restart the cooldown, so refused attempts don't extend the wait.
        LastSaid[from] = Time.time;

        // The sender gets its own line back; others unless they left LFG or ignore the sender.
        foreach (string to in ServerPlayers.OnlineNames())
            if (ServerPlayers.Same(to, from) || !ChatServer.HasLeft(to, "lfg") && !ChatServer.Ignores(to, from))
                ServerPlayers.Send(to, "ValheimMMO_LfgChat", from, text);
    }

    public static void RegisterCommands()
    {
        // ArgsAll is used only when text follows the command; a bare /lfg passes an empty string
        // and gets the usage line.
        new Terminal.ConsoleCommand("lfg", "<text> - Looking For Group: a message to every player on the server",
            args => Say(args.Length >= 2 ? args.ArgsAll : ""));
    }
}
}
