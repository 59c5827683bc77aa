// Stand-in for the game's Terminal: the base of the console and the chat window. It keeps the
// registry of console commands (Terminal.ConsoleCommand registers itself), runs typed lines
// (TryRunCommand) and keeps the output buffer, which it also prints to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>Every registered command by lower-case name.</summary>
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public static bool m_terminalInitialized;
    public static bool m_cheat;

    public RectTransform m_chatWindow;
    public TMP_Text m_output;
    public TMP_InputField m_input;
    public int m_maxVisibleBufferLength = 30;
    public int m_maxBufferLength = 300;
    public List<string> m_chatBuffer = new List<string>();

    private static readonly object s_printLock = new object();

    public virtual void Awake()
    {
        InitTerminal();
    }

    /// <summary>Registers the built-in commands once; the plug-in's patches on it add theirs.</summary>
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the available commands", delegate(ConsoleEventArgs args)
        {
            foreach (var pair in commands.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (pair.Value.IsSecret) continue;
                args.Context?.AddString(pair.Key + " " + pair.Value.Description);
            }
        });
        // Cheats (dev commands) on or off; on a server they are for its host or an admin.
        new ConsoleCommand("devcommands", "Toggles cheats", delegate(ConsoleEventArgs args)
        {
            if (ZNet.instance != null && !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                args.Context?.AddString("Only the server's host or an admin can turn on dev commands");
                return;
            }
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
    }

    /// <summary>Runs one typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (text == null) return;
        text = text.Trim();
        if (text.StartsWith("/", StringComparison.Ordinal)) text = text.Substring(1).TrimStart();
        if (text.Length == 0) return;
        string[] parts = text.Split(' ');
        string name = parts[0].ToLower(CultureInfo.InvariantCulture);
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + name);
            return;
        }
        if (!skipAllowedCheck && !command.IsAllowed(this))
        {
            if (!silentFail) AddString("Command not allowed: " + name);
            return;
        }
        var args = new ConsoleEventArgs(text, this, command);
        try
        {
            object result = command.RunAction(args);
            if (result is string message) AddString("Error executing command: " + message);
            else if (result is bool ok && !ok) AddString("Error executing command '" + name + "'");
        }
        catch (Exception e)
        {
            AddString("Error: " + e.Message);
            System.Console.Error.WriteLine(e);
        }
    }

    /// <summary>Appends a line to the output buffer and prints it.</summary>
    public void AddString(string text)
    {
        if (text == null) text = "";
        lock (s_printLock)
        {
            m_chatBuffer.Add(text);
            while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
            System.Console.Out.WriteLine(LogPrefix() + text);
            System.Console.Out.Flush();
        }
        UpdateChat();
    }

    protected virtual string LogPrefix() => "";

    public void UpdateChat()
    {
        if (m_output == null) return;
        int start = Math.Max(0, m_chatBuffer.Count - m_maxVisibleBufferLength);
        m_output.text = string.Join("\n", m_chatBuffer.Skip(start));
    }

    /// <summary>A registered console command.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        /// <summary>A sixth flag the plug-in passes by position; kept, not acted on.</summary>
        public bool ClientOnly;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        public bool AlwaysRefreshTabOptions;
        public ConsoleEvent action;
        public ConsoleEventFailable actionFailable;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool clientOnly = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            this.action = action;
            Init(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, clientOnly, optionsFetcher, alwaysRefreshTabOptions, remoteCommand, onlyAdmin);
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool clientOnly = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            actionFailable = action;
            Init(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, clientOnly, optionsFetcher, alwaysRefreshTabOptions, remoteCommand, onlyAdmin);
        }

        private void Init(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, bool clientOnly, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions, bool remoteCommand, bool onlyAdmin)
        {
            Command = (command ?? "").ToLower(CultureInfo.InvariantCulture);
            Description = description ?? "";
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            ClientOnly = clientOnly;
            m_tabOptionsFetcher = optionsFetcher;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        /// <summary>Runs the command's action: null, or what a failable action returned.</summary>
        public object RunAction(ConsoleEventArgs args)
        {
            if (actionFailable != null) return actionFailable(args);
            action?.Invoke(args);
            return true;
        }

        /// <summary>Cheat commands need cheats on; server-only commands need the server.</summary>
        public bool IsAllowed(Terminal context)
        {
            if (IsCheat && !m_cheat) return false;
            if (OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) return false;
            return true;
        }

    }

    /// <summary>The arguments a command's action gets: the words of the line (Args[0] is the command).</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleCommand Command;

        public ConsoleEventArgs(string line, Terminal context, ConsoleCommand command = null)
        {
            FullLine = line ?? "";
            Context = context;
            Command = command;
            Args = FullLine.Split(' ');
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        /// <summary>Everything after the command word.</summary>
        public string ArgsAll
        {
            get
            {
                int space = FullLine.IndexOf(' ');
                return space < 0 ? "" : FullLine.Substring(space + 1);
            }
        }

        public override string ToString() => FullLine;
    }
}
