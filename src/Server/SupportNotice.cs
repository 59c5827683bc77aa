using BepInEx.Configuration;
using Jotunn.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Social;

namespace ValheimMMO.Server
{
    /// <summary>Asks non-supporter players, occasionally, to consider donating. Runs on the
    /// server and only while chat is active. Supporters are not asked. Tuning:
    ///   SupportFirstMinutes, SupportEveryMinutes, SupportMessage.</summary>
    public static class SupportNotice
    {
        public static ConfigEntry<float> FirstMinutes, EveryMinutes;
        public static ConfigEntry<string> Message;

        public const string DefaultMessage =
            "Enjoying ValheimMMO? It's free to play, made and hosted in our spare time. " +
            "If you'd like to help pay for the server, type /donate or visit https://game-host.example/donate  Thank you!";

        /// <summary>The notice used before the fundraising goal was switched on. Migrated, so
        /// a server that did not touch its message moves to the goal's wording while one
        /// that did keeps its own.</summary>
        private const string KofiMessage =
            "Enjoying ValheimMMO? It's made and hosted in our spare time. " +
            "If you'd like to support the development and the server: https://ko-fi.com/examplemaker  Thank you!";

        /// <summary>
        /// Per peer uid, the realtimeSinceStartup at which that player is next due. A missing entry
        /// means not yet seen, and the first sighting only schedules.
        /// </summary>
        private static readonly Dictionary<long, float> NextAt = new Dictionary<long, float>();
        private static float _nextCheck;
        public static int Sent;

        public static void Bind(ConfigFile config)
        {
            FirstMinutes = ServerConfig.Bind(config, "Community", "SupportFirstMinutes", 20f,
                "Minutes of play before a player first sees the donation reminder");
            EveryMinutes = ServerConfig.Bind(config, "Community", "SupportEveryMinutes", 60f,
                "Minutes between donation reminders for a player (VIPs never get one). 0 = off");
            Message = ServerConfig.Bind(config, "Community", "SupportMessage", DefaultMessage,
                "The donation reminder players see in their chat");
            // A stored value still equal to the old built-in text is replaced by the current
            // default. Any edited text compares unequal and is kept.
            if (Message.Value == KofiMessage) Message.Value = DefaultMessage;
        }

        public static void Tick()
        {
            // Off the server or with chat inactive the schedule is dropped, so every player starts
            // again from FirstMinutes once chat returns.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ChatServer.Active)
            {
                NextAt.Clear();
                return;
            }
            DonationGoal.Tick();

            float now = Time.realtimeSinceStartup;
            if (now < _nextCheck) return;
            // The peers are walked at most every 5 seconds, so a reminder can arrive up to 5 s
            // after it falls due.
            _nextCheck = now + 5f;

            float every = EveryMinutes.Value;
            var online = new HashSet<long>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                // A peer skipped here is not added to online, so its entry is removed below and it
                // is rescheduled from FirstMinutes later.
                if (!p.IsReady()) continue;
                string name = CharacterServer.CharacterOf(p.m_uid);
                if (name == null) continue;
                online.Add(p.m_uid);

                if (!NextAt.TryGetValue(p.m_uid, out float due))
                {
                    // The first delay is at least one minute, so 0 or less gives 60 s. The default
                    // 20 gives 1200 s.
                    NextAt[p.m_uid] = now + Mathf.Max(1f, FirstMinutes.Value) * 60f;
                    continue;
                }
                // With EveryMinutes at 0 or below nobody is ever told, though players still
                // receive a first schedule.
                if (every <= 0f || now < due) continue;
                // Rescheduled before the supporter test, so a supporter is looked up once per
                // interval rather than every 5 s.
                NextAt[p.m_uid] = now + every * 60f;

                // The check reads the character's own account, so it covers a supporter's
                // alts even though the token lives on whichever character holds it.
                if (CosmeticsServer.IsSupporter(CharacterServer.AccountOf(p.m_uid))) continue;
                ChatServer.Tell(name, Text());
                Sent++;
            }
            // ToList because removing while enumerating Keys would throw. A player who leaves and
            // rejoins waits FirstMinutes again.
            foreach (long gone in NextAt.Keys.Where(k => !online.Contains(k)).ToList())
                NextAt.Remove(gone);
        }

        /// <summary>The message sent to players, with the goal's running total folded in as its
        /// end once one is reported. Only the built-in wording is rewritten, so a server's own
        /// SupportMessage is never edited; with no report, or the goal off, nothing changes.</summary>
        public static string Text()
        {
            string message = Message.Value;
            string money = DonationGoal.Amounts;
            // The total is inserted only by matching "spare time. " in DefaultMessage. Wording
            // without that phrase leaves the message unchanged.
            if (message != DefaultMessage || string.IsNullOrEmpty(money)
                || !FeatureSwitches.DonationGoal) return message;
            return message.Replace("spare time. ", "spare time. This month: " + money + " of the server costs covered. ");
        }

        /// <summary>Forget who has been told so the notice arrives on the next check. For proving
        /// the wording during a rehearsal; delay and repeat are the operator's settings.</summary>
        public static void TestNow()
        {
            // Every tracked player becomes due at the next check. Untracked players still wait
            // FirstMinutes, and EveryMinutes 0 still sends nothing.
            foreach (long p in NextAt.Keys.ToList()) NextAt[p] = 0f;
            _nextCheck = 0f;
        }

        public static object Status() =>
            new { FirstMinutes = FirstMinutes.Value, EveryMinutes = EveryMinutes.Value, Sent, Tracked = NextAt.Count };
    }
}
