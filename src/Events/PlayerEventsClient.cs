/*
 * Keeps the latest list of player-booked events that the server sent and turns it into calendar
 * entries. Receive parses the server's JSON into static state: the on switch, booking limits,
 * camps and events. It then bumps Version and calls GameCalendar.Touch. Provider, registered by
 * Install, yields entries from that state for the requested time window. Refresh, Book,
 * SetInterested, Cancel and Report all send requests over the same ValheimMMO_CalReq route, each
 * with an operation name and a body, and the answers come back through Receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Events
{
    /// <summary>
    /// One event as parsed in Receive; Start and End are Unix seconds, and every string field
    /// becomes "" when its key is missing.
    /// </summary>
    public class ClientEvent
    {
        public int Id;
        public string Guild;
        public string Colour;
        public string Booker;
        public string Kind, Title, Text, Camp, CampName;
        public long Start, End;
        public int Interested;
        public bool Mine, CanCancel;
    }

    /// <summary>
    /// A camp id and display name, taken from the server's camps array.
    /// </summary>
    public class ClientCamp
    {
        public string Id;
        public string Name;
    }

    /// <summary>
    /// Player events at the client: keeps the server's answer, feeds it
    /// into the one calendar (a GameCalendar provider) which then draws
    /// it.
    /// </summary>
    public static class PlayerEventsClient
    {
        public static bool ServerOn { get; private set; }
        public static bool CanBook { get; private set; }
        public static string Guild { get; private set; } = "";
        /// <summary>
        /// These defaults hold until a list arrives, and Receive falls back to the same numbers
        /// whenever a key is absent.
        /// </summary>
        public static int MinLeadMinutes { get; private set; } = 60;
        public static int MaxAheadDays { get; private set; } = 14;
        public static int MaxHours { get; private set; } = 3;
        public static List<ClientCamp> Camps { get; private set; } = new List<ClientCamp>();
        public static List<ClientEvent> Events { get; private set; } = new List<ClientEvent>();
        /// <summary>
        /// Incremented on every accepted list, including one that says the server is off, so
        /// readers can compare it to spot a change.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>Message log: what the server has said.</summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Raw text of the last list; identical text is skipped before any parsing.
        /// </summary>
        private static string _lastJson = "";

        public static void Install()
        {
            // Provider supplies nothing to the calendar until this registration has run.
            GameCalendar.Register("player", Provider);
        }

        private static IEnumerable<CalendarEntry> Provider(DateTime from, DateTime to, DateTime now)
        {
            // Yields nothing unless both the local switch and the server's "on" flag are set.
            if (!PlayerEvents.On || !ServerOn)
                yield break;
            // Loops over an array copy of the list as it stood when enumeration reached this
            // point.
            foreach (var c in Events.ToArray())
            {
                var s = DateTimeOffset.FromUnixTimeSeconds(c.Start).UtcDateTime;
                var t = DateTimeOffset.FromUnixTimeSeconds(c.End).UtcDateTime;
                // Overlap test on half-open ranges. For an event from 10:00 to 12:00, a window
                // starting at 12:00 drops it because t <= from, and a window ending at 10:00 drops
                // it because s >= to.
                if (t <= from || s >= to)
                    continue;
                yield return new CalendarEntry
                {
                    Id = "player:" + c.Id,
                    Title = c.Title,
                    Category = "player",
                    Start = s,
                    End = t,
                    Camp = c.Camp,
                    Detail = "Guild " + c.Guild + " · " + c.Kind + " · " + c.CampName +
                             (string.IsNullOrEmpty(c.Text) ? "" : "\n" + c.Text),
                    EventId = c.Id,
                    Guild = c.Guild,
                    ColourHex = c.Colour,
                    Interested = c.Interested,
                    Mine = c.Mine,
                    CanCancel = c.CanCancel,
                    Kind = c.Kind,
                    CampName = c.CampName
                };
            }
        }

        /// <summary>
        /// Realtime second before which an unforced Refresh does nothing; it starts at 0, so the
        /// first call goes through.
        /// </summary>
        private static float _nextAsk;

        /// <summary>Asks the server for the list, at most every 20 seconds
        /// unless forced.</summary>
        public static void Refresh(bool force = false)
        {
            if (!PlayerEvents.On || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
                return;
            if (!force && Time.realtimeSinceStartup < _nextAsk)
                return;
            // A forced call also pushes the next unforced request 20 seconds out.
            _nextAsk = Time.realtimeSinceStartup + 20f;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_CalReq", "list", "");
        }

        private static void Send(string op, JObject body)
        {
            // Unlike Refresh, this does not need a local player.
            if (!PlayerEvents.On || ZRoutedRpc.instance == null)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_CalReq", op, body.ToString(Formatting.None));
        }

        public static void Book(string kind, string title, string text, string camp,
                                long start, int hours)
        {
            Send("book", new JObject {
                ["kind"] = kind, ["title"] = title, ["text"] = text,
                ["camp"] = camp, ["start"] = start, ["hours"] = hours
            });
        }

        public static void SetInterested(int id, bool on)
        {
            Send("interest", new JObject { ["id"] = id, ["on"] = on });
        }

        public static void Cancel(int id)
        {
            Send("cancel", new JObject { ["id"] = id });
        }

        public static void Report(int id)
        {
            Send("report", new JObject { ["id"] = id });
        }

        public static void Receive(string json)
        {
            try
            {
                // The text is stored before parsing, so if the same unparsable text arrives again,
                // it is dropped silently rather than logged a second time.
                if (json == _lastJson) return;
                _lastJson = json;
                var o = JObject.Parse(json);
                // A missing or null "on" counts as off.
                ServerOn = (bool?)o["on"] == true;
                if (!ServerOn)
                {
                    // Only the events and CanBook are reset here; camps, guild and limits keep
                    // their last values.
                    Events = new List<ClientEvent>();
                    CanBook = false;
                    Version++;
                    GameCalendar.Touch();
                    return;
                }
                CanBook     = (bool?)o["canBook"] == true;
                Guild       = (string)o["guild"] ?? "";
                MinLeadMinutes = (int?)o["minLead"] ?? 60;
                MaxAheadDays = (int?)o["maxAhead"] ?? 14;
                MaxHours    = (int?)o["maxHours"] ?? 3;
                Camps = ((JArray)o["camps"] ?? new JArray()).Select(c => new ClientCamp
                {
                    Id = (string)c["id"], Name = (string)c["name"]
                }).ToList();
                // id, start and end are cast with no default, so a missing one throws to the catch
                // below. In that case Events stays as it was, while the fields assigned above keep
                // their new values.
                Events = ((JArray)o["events"] ?? new JArray()).Select(e => new ClientEvent
                {
                    Id = (int)e["id"], Guild = (string)e["guild"] ?? "",
                    Colour = (string)e["colour"] ?? "",
                    Booker = (string)e["booker"] ?? "",
                    Kind = (string)e["kind"] ?? "", Title = (string)e["title"] ?? "",
                    Text = (string)e["text"] ?? "", Camp = (string)e["camp"] ?? "",
                    CampName = (string)e["campName"] ?? "",
                    Start = (long)e["start"], End = (long)e["end"],
                    Interested = (int?)e["interested"] ?? 0,
                    Mine = (bool?)e["mine"] == true,
                    CanCancel = (bool?)e["canCancel"] == true
                }).ToList();
                Version++;
                GameCalendar.Touch();
            }
            catch (Exception e)
            {
                // Nothing else happens on failure; Version is not bumped and the calendar is not
                // touched.
                Plugin.Log.LogWarning("PlayerEvents: bad list from the server: " + e.Message);
            }
        }

        /// <summary>The message log: what the server sent.
        /// Kept here (the last 20), and shown once as chat.</summary>
        public static void Message(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Log.Add(text);
            // Drops the oldest entry, so the log holds at most 20.
            if (Log.Count > 20)
                Log.RemoveAt(0);
            if (Player.m_localPlayer != null)
                ValheimMMO.Party.PartyChat.Show(null, text, "#e8b45a", "Calendar");
        }
    }
}
