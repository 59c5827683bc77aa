/*
 * Lists who is online on this realm and on other realms. On the realm host, Tick registers the
 * request and result handlers. It publishes this realm's rows to the hub pool every 15 seconds and
 * reads the other realms' rows every 10 seconds into _elsewhere. A client's /who sends its filter
 * to the host. The host limits how often each sender may ask, builds the text from Here() plus
 * _elsewhere, and routes it back. The client then prints each line in party chat.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;

namespace ValheimMMO.Social
{
    /// <summary>
    /// /who: the players online right now, on this realm and, through the hub pool, on other realms,
    /// with level, class, guild and where they are.
    ///
    /// On this realm the request is a routed RPC to the realm host; remote realms ride the hub pool.
    /// </summary>
    public static class Who
    {
        private const string RequestRpc = "ValheimMMO_Who";
        private const string ResultRpc = "ValheimMMO_WhoResult";
        private const string Pool = "who";
        /// <summary>
        /// MaxLines caps the rows shown, and it also serves as the length that guild and place text
        /// from other realms is cleaned to.
        /// </summary>
        private const int MaxLines = 40;

        /// <summary>
        /// Lookups ignore case, and ClassOf turns any id missing here, or null, into "Adventurer".
        /// </summary>
        private static readonly Dictionary<string, string> ClassNames = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "warrior", "Warrior" },
            { "ranger", "Ranger" },
            { "runeguard", "Runeguard" },
            { "volva", "Völva" },
            { "stormcaller", "Stormcaller" },
            { "thul", "Thul" },
        };

        /// <summary>
        /// Holds the RPC instance the handlers were registered on, so a new instance gets fresh
        /// registrations and a null instance resets it.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static float _nextPublish;
        private static float _nextRead;
        /// <summary>
        /// Replaced as a whole on each read rather than edited, and emptied when a pool read fails.
        /// </summary>
        private static List<Row> _elsewhere = new List<Row>();
        private static readonly Dictionary<long, float> LastAsked = new Dictionary<long, float>();

        private class Row
        {
            public string Name;
            public int Level;
            public string ClassId;
            public string Guild;
            public string Where;
            public string Realm;
        }

        // ---- server side -------------------------------------------------------------------------

        public static void Tick()
        {
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                return;
            }

            // Registration happens once per RPC instance, on the first Tick that sees that
            // instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>(RequestRpc, (long sender, string filter) =>
                {
                    // The server role and the feature switch are checked on every request, so
                    // turning the feature off takes effect without registering again.
                    if (ZNet.instance != null && ZNet.instance.IsServer() && FeatureSwitches.Who)
                    {
                        Answer(sender, filter);
                    }
                });
                _registeredOn.Register<string>(ResultRpc, (sender, text) => Show(text));
            }

            // Here() reads the peers from Metrics, which only the dedicated server's admin API ticks.
            if (ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated()) Metrics.Tick();
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !HubClient.Configured)
            {
                return;
            }

            // Paced by game time (Time.time), and null strings go out as empty so readers always
            // find text under the short keys.
            if (Time.time >= _nextPublish)
            {
                _nextPublish = Time.time + 15f;
                var entries = new Newtonsoft.Json.Linq.JArray();
                foreach (Row r in Here())
                {
                    entries.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["n"] = r.Name,
                        ["l"] = r.Level,
                        ["c"] = r.ClassId ?? "",
                        ["g"] = r.Guild ?? "",
                        ["w"] = r.Where ?? ""
                    });
                }

                HubNotes.PoolPut(Pool, entries, null);
            }

            if (Time.time >= _nextRead)
            {
                _nextRead = Time.time + 10f;
                // On failure, remote players disappear instead of lingering from an older read.
                HubNotes.PoolGet(Pool, ReadPools, _ => _elsewhere = new List<Row>());
            }
        }

        // ---- client side -------------------------------------------------------------------------

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand(Pool, "[name, class, guild, zone or realm] - who is online", (Terminal.ConsoleEventArgs args) =>
            {
                if (ZRoutedRpc.instance == null || Player.m_localPlayer == null)
                {
                    return;
                }

                if (!FeatureSwitches.Who)
                {
                    Show(FeatureSwitches.Off("/who"));
                    return;
                }

                // The filter is the whole argument text, trimmed and cut to 32 characters before
                // it is sent.
                string filter = args.Length >= 2 ? args.ArgsAll.Trim() : "";
                ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, filter.Length > 32 ? filter.Substring(0, 32) : filter);
            });
        }

        private static List<Row> Here()
        {
            // Players with no character name, vanished GMs and streamers are left out; the place
            // is the zone when known, else the biome, else empty.
            var rows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(Metrics.Players,
                    p => !string.IsNullOrEmpty(p.character) && !GmServer.IsVanished(p.character) && !StreamerMode.Is(p.character)),
                p => new Row
                {
                    Name = p.character,
                    Level = p.level,
                    ClassId = p.classId,
                    Guild = p.guild,
                    Where = string.IsNullOrEmpty(p.zone) ? (p.biome ?? "") : p.zone
                }));
            // A listen server's host plays too but is no peer, so its own player is added here.
            Player host = ZNet.instance != null && !ZNet.instance.IsDedicated() ? Player.m_localPlayer : null;
            // The host row is skipped only in streamer mode, and its place is the zone for its
            // biome, or the biome's own name.
            if (host != null && !StreamerMode.Is(host.GetPlayerName()))
                rows.Add(new Row
                {
                    Name = host.GetPlayerName(),
                    Level = Core.ProgressionData.Get(host).Level,
                    ClassId = Core.ProgressionData.Get(host).ClassId,
                    Guild = Guilds.GuildServer.GuildOf(host.GetPlayerName())?.Name ?? "",
                    Where = ValheimMMO.World.Zones.ForBiome(host.GetCurrentBiome())?.Name ?? host.GetCurrentBiome().ToString()
                });
            return rows;
        }

        // Rows published by other realms; this realm's own pool is skipped.
        private static void ReadPools(Newtonsoft.Json.Linq.JArray pools)
        {
            var rows = new List<Row>();
            foreach (Newtonsoft.Json.Linq.JObject pool in System.Linq.Enumerable.OfType<Newtonsoft.Json.Linq.JObject>(pools))
            {
                // Pools with no realm id, or with this realm's id, are skipped, so local players
                // come only from Here().
                string rid = (string)pool["realm"] ?? "";
                if (rid.Length == 0 || rid == HubClient.RealmId)
                {
                    continue;
                }

                string realm = Server.Visit.VisitMail.RealmNameOf(rid);
                // At most 500 entries per realm are read, and names are cleaned to 16 characters,
                // with empty ones dropped. Levels are clamped, so 1500 becomes 999 and a missing
                // level becomes 0. A class id is only used as a lookup key, so an unknown one
                // shows as "Adventurer".
                foreach (Newtonsoft.Json.Linq.JObject e in System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.OfType<Newtonsoft.Json.Linq.JObject>(pool["entries"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()), 500))
                {
                    string name = ChatChannels.Clean((string)e["n"] ?? "", true, 16);
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    rows.Add(new Row
                    {
                        Name = name,
                        Level = Mathf.Clamp((int?)e["l"] ?? 0, 0, 999),
                        ClassId = (string)e["c"] ?? "",
                        Guild = ChatChannels.Clean((string)e["g"] ?? "", true, MaxLines),
                        Where = ChatChannels.Clean((string)e["w"] ?? "", true, MaxLines),
                        Realm = realm
                    });
                }
            }

            _elsewhere = rows;
        }

        private static void Answer(long sender, string filter)
        {
            // One answer per player every three seconds.
            if (LastAsked.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < 3f)
            {
                return;
            }

            LastAsked[sender] = Time.realtimeSinceStartup;
            // Clearing at 1000 keeps the map bounded, at the cost of letting every player ask
            // again at once.
            if (LastAsked.Count > 1000)
            {
                LastAsked.Clear();
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, Text(filter));
        }

        public static string Text(string filter)
        {
            // A player never appears twice: a name seen on this realm hides the same name from elsewhere.
            var here = Here();
            // seen.Add returns false for names already present, so besides local names hiding
            // remote ones, the first remote row for a name also hides later remote duplicates,
            // comparing without case.
            var seen = new HashSet<string>(System.Linq.Enumerable.Select(here, r => r.Name), System.StringComparer.OrdinalIgnoreCase);
            var all = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(
                here,
                System.Linq.Enumerable.Where(_elsewhere, r => seen.Add(r.Name))));

            string f = (filter ?? "").Trim();

            bool Has(string s)
            {
                // A case-insensitive substring test; Has is only reached when the filter is
                // non-empty.
                return !string.IsNullOrEmpty(s) && s.IndexOf(f, System.StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // The class test matches the shown class name rather than the id. Rows sort by level
            // from highest down, and ties go by name.
            var shown = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.Where(all,
                        p => f.Length == 0 || Has(p.Name) || Has(p.Guild) || Has(p.Where) || Has(p.Realm) || Has(ClassOf(p.ClassId))),
                    p => p.Level),
                p => p.Name));

            // For example, an empty filter gives "1 player online", while a filter gives "3 of 12
            // online match "x"". The total counts all rows, not only the matching ones.
            string head = f.Length == 0
                ? $"{all.Count} player{(all.Count == 1 ? "" : "s")} online"
                : $"{shown.Count} of {all.Count} online match \"{f}\"";

            // The per-realm breakdown appears only when remote rows exist. Local rows group under
            // this realm's name and come first, the rest follow by name, and the counts ignore the
            // filter.
            if (_elsewhere.Count > 0)
            {
                head += " (" + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.ThenBy(
                        System.Linq.Enumerable.OrderBy(
                            System.Linq.Enumerable.GroupBy(all, r => r.Realm ?? Server.Visit.Visits.RealmName),
                            g => g.Key == Server.Visit.Visits.RealmName ? 0 : 1),
                        g => g.Key),
                    g => $"{g.Key} {System.Linq.Enumerable.Count(g)}"))) + ")";
            }

            var lines = new List<string>();
            lines.Add(head);
            foreach (Row p in System.Linq.Enumerable.Take(shown, MaxLines))
            {
                string guild = string.IsNullOrEmpty(p.Guild) ? "" : " <" + p.Guild + ">";
                string elsewhere = p.Realm == null ? "" : "  @" + p.Realm;
                // TrimEnd drops the trailing spaces left when the place and realm are empty.
                lines.Add($"{p.Name}  {p.Level} {ClassOf(p.ClassId)}{guild}  {p.Where}{elsewhere}".TrimEnd());
            }

            // For example, 55 matches show 40 rows, followed by "...and 15 more (add a filter)".
            if (shown.Count > MaxLines)
            {
                lines.Add($"...and {shown.Count - MaxLines} more (add a filter)");
            }

            return string.Join("\n", lines.ToArray());
        }

        // Publish and read again on the next tick.
        public static void RefreshNow()
        {
            // Zero makes both Time.time checks in Tick pass on its next run.
            _nextPublish = 0f;
            _nextRead = 0f;
        }

        private static string ClassOf(string id)
        {
            return (id != null && ClassNames.TryGetValue(id, out string n)) ? n : "Adventurer";
        }

        private static void Show(string text)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Null text becomes one empty line, and each line of a multi-line answer is shown as
            // its own chat message.
            foreach (string line in (text ?? "").Split('\n'))
            {
                Party.PartyChat.Show(null, line, "#c8b48a", "Who");
            }
        }
    }
}
