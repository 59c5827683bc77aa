// Stand-in for the game's MessageHud (centre and top-left messages); every message is printed
// to standard output.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center
    }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public List<string> m_messageLog = new List<string>();
    public Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();

    public class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    public virtual void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    /// <summary>A message the server (or another player) sends this player.</summary>
    private void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false, bool insertFirst = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string line = amount > 1 ? text + " x" + amount : text;
        m_messageLog.Add(line);
        if (m_messageLog.Count > 200) m_messageLog.RemoveAt(0);
        TMP_Text widget = type == MessageType.Center ? m_messageCenterText : m_messageText;
        if (widget != null) widget.text = line;
        System.Console.Out.WriteLine("[Message " + type + "] " + line);
        System.Console.Out.Flush();
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
        System.Console.Out.WriteLine("[Unlock] " + topic + ": " + description);
        System.Console.Out.Flush();
    }

}
