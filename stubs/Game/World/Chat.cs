// Stand-in for the game's Chat (the chat window, a Terminal). '/command' lines run as console
// commands; chat text goes to the output buffer and to standard output, and so does each new line
// that appears in its output box (m_output). Said lines cross the network (Talker's "Say", the routed
// "ChatMessage" for shouts) and show where the local player is within reach.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;

    public float m_hideTimer = 9999f;
    public List<NpcText> m_npcTexts = new List<NpcText>();
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private string[] m_shownLines = new string[0];

    public override void Awake()
    {
        instance = this;
        if (m_output == null)
        {
            var box = new GameObject("Chatbox", typeof(RectTransform));
            box.transform.SetParent(transform, false);
            if (m_chatWindow == null) m_chatWindow = (RectTransform)box.transform;
            var output = new GameObject("Output", typeof(RectTransform));
            output.transform.SetParent(box.transform, false);
            m_output = output.AddComponent<TextMeshProUGUI>();
        }
        if (m_input == null)
        {
            // The input line: a field with its text and placeholder, hidden until the chat is opened.
            var line = new GameObject("Input", typeof(RectTransform));
            line.transform.SetParent(m_chatWindow != null ? m_chatWindow : transform, false);
            line.SetActive(false);
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(line.transform, false);
            var hint = new GameObject("Placeholder", typeof(RectTransform));
            hint.transform.SetParent(line.transform, false);
            m_input = line.AddComponent<TMP_InputField>();
            m_input.textComponent = text.AddComponent<TextMeshProUGUI>();
            m_input.placeholder = hint.AddComponent<TextMeshProUGUI>();
        }
        base.Awake();
        ZRoutedRpc.instance?.Register<Vector3, int, string, string>("ChatMessage", RPC_ChatMessage);
    }

    /// <summary>Prints the lines the output box gained since the last frame (those AddString printed already are skipped).</summary>
    public virtual void LateUpdate()
    {
        string[] lines = m_output != null && !string.IsNullOrEmpty(m_output.text) ? m_output.text.Split('\n') : new string[0];
        int overlap = System.Math.Min(m_shownLines.Length, lines.Length);
        while (overlap > 0 && !Matches(m_shownLines, lines, overlap)) overlap--;
        for (int i = overlap; i < lines.Length; i++)
            if (!m_chatBuffer.Contains(lines[i])) System.Console.Out.WriteLine(LogPrefix() + lines[i]);
        m_shownLines = lines;
    }

    private static bool Matches(string[] before, string[] now, int count)
    {
        for (int i = 0; i < count; i++)
            if (before[before.Length - count + i] != now[i]) return false;
        return true;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    protected override string LogPrefix() => "[Chat] ";

    public bool HasFocus() => m_input != null && m_input.isFocused;

    /// <summary>Runs what is in the input field as if Enter was pressed, then empties and closes the field.</summary>
    public void SendInput()
    {
        if (m_input == null) return;
        if (!string.IsNullOrEmpty(m_input.text)) InputText();
        m_input.text = "";
        m_input.DeactivateInputField();
        m_input.gameObject.SetActive(false);
    }

    /// <summary>A typed line (the input field's text when none is given): '/command' runs a command, anything else is said.</summary>
    public void InputText(string text = null)
    {
        if (text == null) text = m_input != null ? m_input.text : "";
        if (string.IsNullOrWhiteSpace(text)) return;
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else SendText(Talker.Type.Normal, text);
    }

    /// <summary>Says a line as the local player: a shout goes to everybody as the routed "ChatMessage", any other line through the player's Talker.</summary>
    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (type == Talker.Type.Shout)
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", player.transform.position, (int)type, player.GetPlayerName(), text);
        else player.GetComponent<Talker>()?.Say(type, text);
    }

    /// <summary>A routed chat line: shown when the local player is within its type's reach of where it was said.</summary>
    public void RPC_ChatMessage(long sender, Vector3 position, int type, string user, string text)
    {
        Talker talker = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<Talker>() : null;
        if (talker == null || Vector3.Distance(position, talker.transform.position) > talker.Reach((Talker.Type)type)) return;
        OnNewChatMessage(null, sender, position, (Talker.Type)type, user, text);
    }

    /// <summary>A line heard: its in-world text, and the line in the chat log (each gets the text as said).</summary>
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 position, Talker.Type type, string user, string text)
    {
        AddInworldText(go, senderID, position, type, user, text);
        AddString(user, text, type);
    }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        string prefix = type == Talker.Type.Shout ? "(shout) " : type == Talker.Type.Whisper ? "(whisper) " : "";
        AddString(prefix + (string.IsNullOrEmpty(user) ? "" : user + ": ") + text);
        m_hideTimer = 0f;
    }

    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, string user, string text)
    {
        m_worldTexts.Add(new WorldTextInstance { m_talkerID = senderID, m_go = go, m_position = position, m_type = type, m_name = user, m_text = text });
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.m_go == talker);
        m_npcTexts.Add(new NpcText { m_go = talker, m_offset = offset, m_cullDistance = cullDistance, m_ttl = ttl, m_topic = topic, m_text = text, m_large = large });
        AddString((string.IsNullOrEmpty(topic) ? "" : topic + ": ") + text);
    }

    public class NpcText
    {
        public string m_topic;
        public string m_text;
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public float m_time;
        public bool m_large;
    }

    public class WorldTextInstance
    {
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public Talker.Type m_type;
        public string m_name = "";
        public string m_text = "";
    }
}
