using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.WorldEvents
{
    // The UI side of world events. The server decides, announces and spawns; every client shows the events it is told about,
    // draws them on the map, shows the active event in the tracker and draws the telegraph when a boss announces an attack.
    // Nothing here changes anything - it is all presentation, and all of it is gone when the server goes.
    public static class WorldEventClient
    {
        public class Listed
        {
            public string Key; public string Kind; public string Name; public string Phase;
            public Vector3 Pos; public float Radius; public float Seconds;
            /// <summary>
            /// Time.time of the last list message that carried this event. Tick drops the event 75
            /// s after it.
            /// </summary>
            public float At;
            public Minimap.PinData Icon, Area; // every event has two pins, added and removed together
        }

        public class Tracked
        {
            public string Key; public string Title;
            public string[] Rows;
            /// <summary>
            /// Time.time of the last progress message. Current ignores entries older than 5 s, but
            /// they stay here until their event is dropped.
            /// </summary>
            public float At;
        }

        public static readonly Dictionary<string, Listed> List = new Dictionary<string, Listed>();
        public static readonly Dictionary<string, Tracked> Track = new Dictionary<string, Tracked>();
        /// <summary>
        /// Announced keeps the last 50 lines and Rewards the last 30, dropping the oldest first.
        /// </summary>
        public static readonly List<string> Announced = new List<string>();
        public static readonly List<string> Rewards = new List<string>();
        /// <summary>
        /// Counts every telegraph the server sends, including ones that could not be drawn for lack
        /// of a shader.
        /// </summary>
        public static int Telegraphs;

        static ZRoutedRpc _registeredOn; // the routed rpc object is not present on the very first frame
        static Material _ringMaterial;

        public static void Tick()
        {
            // Registers again whenever the instance changes, so a new session gets its handlers.
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_WEList", RPC_List);
                _registeredOn.Register<ZPackage>("ValheimMMO_WETrack", RPC_Track);
                _registeredOn.Register<string>("ValheimMMO_WEAnnounce", RPC_Announce);
                _registeredOn.Register<Vector3, float, float>("ValheimMMO_WETelegraph", RPC_Telegraph);
                _registeredOn.Register<ZPackage>("ValheimMMO_WEReward", RPC_Reward);
            }
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                // Pins and lists are only cleared once the network is gone. Without a local player
                // they are kept.
                if (ZNet.instance == null) { ClearPins(); List.Clear(); Track.Clear(); }
                return;
            }
            // An event that was announced and never followed by a progress message would linger forever.
            foreach (Listed dead in List.Values.Where(l => Time.time - l.At > 75f).ToList()) Drop(dead);
        }

        // ---------- announcements ----------

        /// <summary>Only the server is allowed to tell us what is going on.</summary>
        static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            // On a host, messages the server sends to itself carry its own UID.
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        static void RPC_List(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            var seen = new HashSet<string>();
            // Read order must match the server's writer: count, then per event key, kind, name,
            // phase, position, radius and seconds.
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var e = new Listed
                {
                    Key = pkg.ReadString(), Kind = pkg.ReadString(), Name = pkg.ReadString(), Phase = pkg.ReadString(),
                    Pos = pkg.ReadVector3(), Radius = pkg.ReadSingle(), Seconds = pkg.ReadSingle(), At = Time.time
                };
                seen.Add(e.Key);
                // The server sends the whole list every few seconds, so an event that is still running is NOT a new one
                // and its pins must not be drawn again. They are only redrawn when the place actually moved or the phase changed.
                if (List.TryGetValue(e.Key, out Listed old))
                {
                    // The old pins are carried over. A move of more than 1 m or a new phase
                    // removes them so Pin draws fresh ones.
                    e.Icon = old.Icon; e.Area = old.Area;
                    if (Utils.DistanceXZ(old.Pos, e.Pos) > 1f || old.Phase != e.Phase) { RemovePins(old); e.Icon = e.Area = null; }
                }
                List[e.Key] = e;
                // Pin returns early when Icon is set, so unchanged events keep their pins.
                Pin(e);
            }
            // Any event missing from the full list is dropped with its tracker entry. An empty
            // list drops them all.
            foreach (Listed gone in List.Values.Where(l => !seen.Contains(l.Key)).ToList()) Drop(gone);
        }

        static void Pin(Listed e)
        {
            // Without a minimap the pins stay null, and the next list message tries again.
            if (Minimap.instance == null || e.Icon != null) return;
            string label = e.Phase == "soon" ? e.Name + " (soon)" : e.Name;
            e.Icon = ValheimMMO.Map.MapFilter.Tag(Minimap.instance.AddPin(e.Pos, e.Kind == "boss" ? Minimap.PinType.Boss : Minimap.PinType.RandomEvent, label, false, false), ValheimMMO.Map.MapCat.Events);
            e.Area = ValheimMMO.Map.MapFilter.Tag(Minimap.instance.AddPin(e.Pos, Minimap.PinType.EventArea, "", false, false), ValheimMMO.Map.MapCat.Events);
            // A radius of 60 gives a circle 120 wide.
            e.Area.m_worldSize = e.Radius * 2f; // the circle is the place
        }

        static void RemovePins(Listed e)
        {
            if (Minimap.instance == null) return;
            if (e.Icon != null) Minimap.instance.RemovePin(e.Icon);
            if (e.Area != null) Minimap.instance.RemovePin(e.Area);
            e.Icon = e.Area = null;
        }

        static void Drop(Listed e) { RemovePins(e); List.Remove(e.Key); Track.Remove(e.Key); }

        static void ClearPins() { foreach (Listed e in List.Values) RemovePins(e); }

        static void RPC_Track(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var t = new Tracked { Key = pkg.ReadString(), Title = pkg.ReadString(), At = Time.time };
                // Rows arrive as one newline-separated string. An empty string gives a single
                // empty row.
                t.Rows = pkg.ReadString().Split('\n');
                // Entries are replaced by key. Only Drop removes them.
                Track[t.Key] = t;
            }
        }

        /// <summary>The event the tracker should stay on: the newest one that is still being reported.</summary>
        public static Tracked Current =>
            Track.Values.Where(t => Time.time - t.At < 5f).OrderByDescending(t => t.At).FirstOrDefault();

        static void RPC_Announce(long sender, string text)
        {
            if (!FromServer(sender)) return;
            Announced.Add(text);
            if (Announced.Count > 50) Announced.RemoveAt(0);
            // The same line goes to the chat tab and the popup.
            ValheimMMO.Social.ChatClient.Notice("[World event] " + text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        // ---------- the telegraph ----------

        static void RPC_Telegraph(long sender, Vector3 at, float radius, float seconds)
        {
            if (!FromServer(sender) || Player.m_localPlayer == null) return;
            Telegraphs++;
            // One material is shared by all rings. Without either shader nothing is drawn, and the
            // next telegraph tries again.
            if (_ringMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (shader == null) return;
                _ringMaterial = new Material(shader);
            }
            var go = new GameObject("ValheimMMO_Telegraph");
            var line = go.AddComponent<LineRenderer>();
            line.material = _ringMaterial;
            line.startColor = line.endColor = new Color(1f, 0.25f, 0.1f, 0.9f);
            line.loop = true;
            line.useWorldSpace = true;
            line.widthMultiplier = 0.35f;
            line.positionCount = 48;
            for (int i = 0; i < 48; i++)
            {
                // 48 points, one every 7.5 degrees.
                float a = i * Mathf.PI * 2f / 48f;
                Vector3 p = at + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                // Each point sits on the ground, or at the centre's height where no ground height
                // is found.
                p.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h) ? h : at.y;
                line.SetPosition(i, p + Vector3.up * 0.25f);
            }
            // The ring lasts the announced time, held between 0.5 and 10 s.
            UnityEngine.Object.Destroy(go, Mathf.Clamp(seconds, 0.5f, 10f));
        }

        /// <summary>What the completing player is paid. The coins and the items travel with it.</summary>
        static void RPC_Reward(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // Read order must match the server's writer. The whole package is read before the
            // local player is checked.
            string quest = pkg.ReadString();
            long gold = pkg.ReadLong();
            float xpLevels = pkg.ReadSingle();
            int level = pkg.ReadInt(); // the server's own count, so a stale client copy cannot change the XP
            int n = pkg.ReadInt();
            var items = new List<ItemDrop.ItemData>();
            for (int i = 0; i < n; i++)
            {
                // An item that fails to unpack is skipped, but its package is still consumed.
                ItemDrop.ItemData it = Loot.ItemCodec.Unpack(pkg.ReadPackage());
                if (it != null) items.Add(it);
            }
            Player local = Player.m_localPlayer;
            if (local == null) return;

            int lvl = Core.ProgressionData.Get(local).Level;
            // The level used is the sent one (at least 1). 0.25
            // levels at 1000 XP to the next level gives 250.
            long raw = (long)Mathf.Round(xpLevels * Progression.XpSystem.XpToNextRaw(Mathf.Max(1, level)));
            if (raw > 0) Progression.XpSystem.AddXp(local, raw, Progression.XpSource.Quest);
            if (gold > 0) Currency.Gold.Add(local, gold, true);
            foreach (ItemDrop.ItemData it in items) Loot.LootWindow.Add(it, local.transform.position + Vector3.up);

            // The gold part is shown even when it is 0.
            string line = $"{quest}: +{raw} XP, +{Currency.Economy.Format(gold)}" +
                          (items.Count > 0 ? ", " + string.Join(", ", items.Select(Loot.ItemCodec.DisplayName).ToArray()) : "");
            Rewards.Add(line);
            if (Rewards.Count > 30) Rewards.RemoveAt(0);
            local.Message(MessageHud.MessageType.Center, line);
            ValheimMMO.Social.ChatClient.Notice("[World event] " + line);
        }

        // ---------- describing ----------

        public static object Describe()
        {
            // hasPin is only true when both pins exist.
            return new
            {
                list = List.Values.Select(l => new { l.Key, l.Kind, l.Name, l.Phase, l.Pos.x, l.Pos.z, l.Radius, l.Seconds,
                    hasPin = l.Icon != null && l.Area != null, size = l.Area?.m_worldSize ?? 0f }).ToArray(),
                tracked = Track.Values.Select(t => new { t.Key, t.Title, t.Rows, age = Time.time - t.At }).ToArray(),
                current = Current?.Key,
                shown = UI.WorldEventTracker.Shown,
                announced = Announced.ToArray(),
                rewards = Rewards.ToArray(),
                telegraphs = Telegraphs
            };
        }
    }
}
