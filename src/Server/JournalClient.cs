using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.Server
{
    // The explorer's journal, the client half. One routed request at sign-in, summaries pushed by the server, the view
    // rebuilt from the summary and a short message when a title is earned. Nothing here is authoritative:
    // how completion is decided stays server-side.
    public static class JournalClient
    {
        // The last summary the server sent; null until it arrives.
        public class View
        {
            public bool on;
            public List<Page> zones = new List<Page>();
        }

        public class Page
        {
            public string id, name, title;
            public int found;
            public List<Item> entries = new List<Item>();
            // As the journal page shows it: the zone's page name, the count line, whether its title
            // is earned, and one line per entry.
            [JsonIgnore] public string page => name;
            [JsonIgnore] public string progress => found + " found";
            [JsonIgnore] public bool achieved => !string.IsNullOrEmpty(title);
            [JsonIgnore] public IEnumerable<string> lines => entries.Select(e => e.t ?? "");
        }

        public class Item
        {
            public string k, i, t;
            public int x, z;
            public bool p;
        }

        static ZRoutedRpc _registeredOn;
        static Player _helloFor;

        /// <summary>
        /// Null until the first summary arrives, and again after leaving the game.
        /// </summary>
        public static View State { get; private set; }
        /// <summary>
        /// Increases with every summary received, so the page can tell when to rebuild.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// Reads the same setting the server half uses.
        /// </summary>
        public static bool FeatureOn { get { return JournalServer.On; } }

        public static int TotalFound { get { return State != null ? State.zones.Sum(z => z.found) : 0; } }

        public static void Tick()
        {
            if (ZRoutedRpc.instance == null) { _registeredOn = null; State = null; _helloFor = null; return; }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>(JournalServer.StateRpc, RPC_State);
                _registeredOn.Register<string>(JournalServer.MsgRpc, RPC_Msg);
            }
            Player local = Player.m_localPlayer;
            // One request per local player object, so a new player object asks again.
            if (local != null && !ReferenceEquals(_helloFor, local))
            {
                _helloFor = local;
                Request();
            }
        }

        public static void Request()
        {
            if (ZRoutedRpc.instance == null || !FeatureOn) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(JournalServer.ReqRpc, new object[] { "state" });
        }

        static void RPC_State(long sender, string json)
        {
            try
            {
                // A summary that fails to parse leaves the previous State and Version in place.
                State = JsonConvert.DeserializeObject<View>(json ?? "");
                Version++;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Journal: bad summary: " + ex.Message); }
        }

        public static string LastMessage = "";
        static void RPC_Msg(long sender, string text)
        {
            LastMessage = JournalServer.Normal(text);
            // Blank text clears LastMessage but shows nothing.
            if (LastMessage.Length > 0) Toast.Show(LastMessage, new Color(0.92f, 0.82f, 0.55f), 6f);
        }
    }
}
