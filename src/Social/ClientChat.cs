using System.Collections.Generic;
using HarmonyLib;

namespace ValheimMMO.Social
{
    internal static class ClientChat
    {
        /// <summary>
        /// Chat's private hide timer, reached through Harmony.
        /// </summary>
        static readonly AccessTools.FieldRef<Chat, float> HideTimer
            = AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");

        // A private line: kept in the given log (last 100 lines) and shown in the
        // chat window, which is brought up again.
        public static void Show(List<string> log, string color, string line)
        {
            log.Add(line);
            // Past 100 lines, the oldest is dropped.
            if (log.Count > 100) log.RemoveAt(0);
            Chat chat = Chat.instance;
            // With no chat window, the line is still kept in the log.
            if (chat == null) return;
            chat.AddString("<color=" + color + ">" + line + "</color>");
            // Resetting the timer to zero brings the chat window back.
            HideTimer(chat) = 0;
        }
    }
}
