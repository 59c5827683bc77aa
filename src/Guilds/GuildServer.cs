/*
 * Keeps the server's guilds for the current world and answers guild requests from players. Tick
 * drives everything: it registers the request RPC on each new routed-RPC object, loads the
 * per-world JSON file when the world name changes, and every 3 seconds refreshes presence,
 * achievements and the colour/level "looks" sent to peers. Each request goes through RPC_Request
 * to Handle, which changes the in-memory list, saves the whole list and pushes a per-viewer
 * GuildView to the members concerned. Visitors from other realms get a stored badge instead of
 * membership. Shared state (_guilds, _online, Invites, VisitBadges, LooksPeers) lives only in
 * static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// All state is static and meant for the server side only: most entry points return early or do
    /// nothing until a world's guilds are loaded.
    /// </summary>
    public static class GuildServer
    {
        /// <summary>
        /// Index 0 is the top rank. Throughout this class a lower rank number outranks a higher
        /// one, and rank 0 is treated as Guild Master.
        /// </summary>
        public static readonly string[] DefaultRanks = { "Guild Master", "Officer", "Veteran",
                                                         "Member", "Initiate" };
        /// <summary>
        /// Checked by invite, addalts and accept before a member is added.
        /// </summary>
        public const int MaxMembers = 100;
        /// <summary>
        /// Rank index the outgoing Guild Master drops to when passing on leadership.
        /// </summary>
        internal const int OfficerRank = 1;
        /// <summary>
        /// Used as the character limit for recruiting pitches and the message of the day, and also
        /// as the cap on a guild's Kicked list.
        /// </summary>
        public const int MaxPitch = 200;

        /// <summary>
        /// The first and last characters must be letters or digits, with 1 to 22 allowed characters
        /// between them, so names are 3 to 24 long. "A B" passes; "A" and "-AB" do not. Double
        /// spaces are rejected separately in create.
        /// </summary>
        static readonly Regex NameRule = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 '\-]{1,22}[A-Za-z0-9]$");
        /// <summary>
        /// Invite lifetime in Time.time seconds; expiry is only checked when the invitee accepts.
        /// </summary>
        const float InviteSeconds = 120f;

        // Who is offered to which guild: name -> (guild, who invited, expiry).
        class Invite { public string Guild, From; public float Expires; }
        /// <summary>
        /// One pending invite per invitee name, case-insensitive: a newer invite overwrites an
        /// older one, whichever guild sent it.
        /// </summary>
        static readonly Dictionary<string, Invite> Invites =
            new Dictionary<string, Invite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null until a world is loaded and again after leaving; Active and RPC_Request treat null
        /// as "not running".
        /// </summary>
        static List<Guild> _guilds;
        /// <summary>
        /// World name the loaded list belongs to; Tick reloads whenever the current world name
        /// differs.
        /// </summary>
        static string _world;
        /// <summary>
        /// The routed-RPC object the request handler was last registered on, compared by reference
        /// in Tick.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time at which the next presence/looks pass may run.
        /// </summary>
        static float _nextPresence;
        /// <summary>
        /// Names that were online at the last presence pass. UpdatePresence diffs against it to
        /// find arrivals and departures; SendLooks and HeirOf also read it.
        /// </summary>
        static HashSet<string> _online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// With Replace, a collection a type creates by default is replaced by the loaded one
        /// instead of having the loaded items appended to it.
        /// </summary>
        static readonly JsonSerializerSettings ReadSettings =
            new JsonSerializerSettings { ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace };
        /// <summary>
        /// Last looks JSON sent. Setting it to "" makes the next SendLooks treat the looks as
        /// changed and send them to every peer.
        /// </summary>
        static string _looksSig = "";
        /// <summary>
        /// Peers that already hold the current looks, so unchanged looks are only sent to
        /// newcomers.
        /// </summary>
        static readonly HashSet<long> LooksPeers = new HashSet<long>();
        /// <summary>
        /// Visitor character name to the guild view their home realm sent, case-insensitive.
        /// </summary>
        static readonly Dictionary<string, GuildView> VisitBadges =
            new Dictionary<string, GuildView>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null guild or member never has a right; otherwise the rank's bits in RankPerms decide.
        /// </summary>
        internal static bool Can(Guild g, GuildMember m, GuildPerm perm)
            => g != null && m != null && GuildRanks.Has(g.RankPerms, m.Rank, perm);
        internal static bool Can(Guild g, int rank, GuildPerm perm)
            => g != null && GuildRanks.Has(g.RankPerms, rank, perm);
        // Tells, chat history and mod logs say WHO did it: with Discord on, that is
        // the member, and the line says it was the bridge acting on their behalf
        internal static bool ViaDiscord;
        /// <summary>
        /// Adds the Discord note only while ViaDiscord is set, so log and chat lines name the
        /// member either way.
        /// </summary>
        internal static string By(string me) => ViaDiscord ? me + " (from Discord)" : me;
        /// <summary>
        /// True only on the server once a world's guilds are loaded.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _guilds != null;
        public static IEnumerable<Guild> All => _guilds ?? Enumerable.Empty<Guild>();

        /// <summary>
        /// On clients, and while the routed RPC is missing, nothing runs. State is only dropped
        /// once ZNet is gone entirely, and clearing _world then forces a fresh Load on the next
        /// world.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)          // left the world entirely
                {
                    _guilds = null; _world = null; _registeredOn = null;
                    Invites.Clear(); _online.Clear();
                }
                return;
            }
            // The routed-RPC object is recreated on every entry to a world: (re)register then.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_GuildReq", RPC_Request);
            }
            // An empty world name means the world is not ready yet; loading is postponed rather
            // than using a bad file name.
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            if (_world != world) Load(world);
            // Loading and registering run on every call, but the heavier presence, achievement and
            // looks work is throttled to once every 3 seconds of game time.
            if (Time.time < _nextPresence) return;
            _nextPresence = Time.time + 3f;
            UpdatePresence();
            GuildAchievements.Update(_guilds, Time.time);
            SendLooks();
        }

        /// <summary>
        /// Any character other than a letter, digit, underscore or hyphen becomes '_', so "My
        /// World!" maps to "guilds_My_World_.json". Different world names can therefore share one
        /// file, for example "a b" and "a_b".
        /// </summary>
        static string PathFor(string world)
        {
            string safe = Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_");
            return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "guilds_" + safe + ".json");
        }

        /// <summary>
        /// Reads the file, keeps a .bad copy if it can't be read, then repairs and migrates every
        /// guild, saving only when something was actually changed.
        /// </summary>
        static void Load(string world)
        {
            _world = world;
            string path = PathFor(world);
            try
            {
                // A null result from the loader becomes an empty list, so _guilds is never null
                // after Load.
                _guilds = AtomicFile.Load<List<Guild>>(path, "GuildServer",
                              s => JsonConvert.DeserializeObject<List<Guild>>(s, ReadSettings)) ?? new List<Guild>();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Guilds: could not read " + path + ": " + e.Message);
                try
                {
                    // Overwrites an older .bad copy. The copy matters because starting with an
                    // empty list means the next Save replaces the unreadable file.
                    File.Copy(path, path + ".bad", true);
                }
                catch (Exception copyError)
                {
                    Plugin.Log.LogWarning("Guilds: could not keep a copy of " + path + ": " + copyError.Message);
                }
                _guilds = new List<Guild>();
            }

            int moved = 0;
            foreach (Guild g in _guilds)
            {
                List<int> perms = g.RankPerms;
                // A guild with members but no rank 0 gets a Guild Master: the member with the
                // lowest rank number, earliest Joined on ties. With ranks {2, 3}, the rank-2
                // member becomes 0.
                if (g.Members.Count > 0 && !g.Members.Any(m => m.Rank == 0))
                    g.Members.OrderBy(m => m.Rank).ThenBy(m => m.Joined).First().Rank = 0;
                foreach (GuildMember member in g.Members)
                    member.Rank = Mathf.Clamp(member.Rank, 0, Math.Max(0, g.Ranks.Count - 1));
                // Null notes or zones are replaced with "" for all members of the guild, so views
                // and string operations never see null.
                if (g.Members.Any(m => m.PublicNote == null || m.OfficerNote == null || m.LastZone == null))
                {
                    foreach (GuildMember member in g.Members)
                    {
                        member.PublicNote = member.PublicNote ?? "";
                        member.OfficerNote = member.OfficerNote ?? "";
                        member.LastZone = member.LastZone ?? "";
                    }
                }
                // When Normalize reports a change, the list it handed back through ref is stored
                // and the guild is counted as migrated.
                if (GuildRanks.Normalize(g.Ranks, ref perms))
                {
                    g.RankPerms = perms;
                    moved++;
                }
                g.MotdBy = g.MotdBy ?? "";
            }
            // The pre-migration file is copied first, and BackupOnce never overwrites an existing
            // copy, so the oldest unmigrated state survives repeated loads.
            if (moved > 0)
            {
                BackupOnce(".before-ranks.json");
                Save();
                Plugin.Log.LogInfo($"Guilds: {moved} guilds moved to rank rights");
            }

            int converted = 0;
            foreach (Guild g in _guilds)
            {
                // A Copper of 0 marks a hall whose Gold has not been converted yet. Gold is
                // multiplied by 10 and Copper is set to 1, so each hall is converted once: 250
                // becomes 2500.
                if (g.Hall != null && g.Hall.Copper == 0)
                {
                    g.Hall.Gold *= 10L;
                    g.Hall.Copper = 1;
                    converted++;
                }
            }
            if (converted > 0)
            {
                Save();
                Plugin.Log.LogInfo($"Guilds: {converted} guild treasuries moved to copper");
            }
            Plugin.Log.LogInfo($"Guilds: {_guilds.Count} loaded for world {world}");
        }

        /// <summary>
        /// The copy sits next to the file with the extension swapped for the suffix, for example
        /// "guilds_X.before-ranks.json". It is made only if the file exists and no copy does yet;
        /// failures are logged and ignored.
        /// </summary>
        internal static void BackupOnce(string suffix)
        {
            if (_world == null) return;
            string path = PathFor(_world);
            string copy = Path.ChangeExtension(path, null) + suffix;
            try
            {
                if (File.Exists(path) && !File.Exists(copy))
                {
                    File.Copy(path, copy);
                    Plugin.Log.LogInfo("Guilds: kept a copy of the old file: " + copy);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Guilds: could not keep a copy of the old file: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the whole list on every change. Before any world has been loaded this does
        /// nothing.
        /// </summary>
        internal static void Save()
        {
            if (_guilds == null || _world == null) return;
            string path = PathFor(_world);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(_guilds, Formatting.Indented));
        }

        /// <summary>
        /// Unix seconds in UTC, used for Joined, LastSeen, Created and change stamps. Invites use
        /// Time.time instead.
        /// </summary>
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// The host's own UID resolves to its local profile name, and other senders to their peer's
        /// name. It gives null when neither is known, and RPC_Request ignores such senders.
        /// </summary>
        internal static string NameOf(long sender)
        {
            if (sender == ZNet.GetUID())
                return Game.instance?.GetPlayerProfile()?.GetName();
            return ZNet.instance.GetPeer(sender)?.m_playerName;
        }

        /// <summary>
        /// Resolves a name case-insensitively to a ready peer, or to the host itself on a
        /// non-dedicated server. It gives 0 when nobody matches, which Send treats as "offline".
        /// </summary>
        internal static long PeerOf(string name)
        {
            if (!ZNet.instance.IsDedicated() && Game.instance?.GetPlayerProfile() != null
                && string.Equals(Game.instance.GetPlayerProfile().GetName(), name, StringComparison.OrdinalIgnoreCase))
                return ZNet.GetUID();
            return ZNet.instance.GetPeers()
                       .FirstOrDefault(p => p.IsReady() && string.Equals(p.m_playerName, name, StringComparison.OrdinalIgnoreCase))
                       ?.m_uid ?? 0L;
        }

        /// <summary>
        /// Ready peers plus, on a listen host with a spawned local player, the host's own character
        /// name.
        /// </summary>
        internal static HashSet<string> OnlineNames()
        {
            var names = new HashSet<string>(ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.m_playerName),
                                             StringComparer.OrdinalIgnoreCase);
            if (!ZNet.instance.IsDedicated() && Game.instance?.GetPlayerProfile() != null && Player.m_localPlayer != null)
                names.Add(Game.instance.GetPlayerProfile().GetName());
            return names;
        }

        /// <summary>
        /// Returns the first guild listing the name, or null before loading or when the name is in
        /// no guild.
        /// </summary>
        public static Guild GuildOf(string name)
        {
            List<Guild> guilds = _guilds;
            if (guilds == null) return null;
            return guilds.FirstOrDefault(g => g.Find(name) != null);
        }

        /// <summary>
        /// Gives "" for unknown players, vanished GMs and streamer-mode players, so their location
        /// is never shown. Otherwise it prefers the zone and falls back to the biome.
        /// </summary>
        internal static string WhereIs(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            Metrics.PlayerRow row = Metrics.Players.FirstOrDefault(
                p => string.Equals(p.character, name, StringComparison.OrdinalIgnoreCase));
            if (row == null || GmServer.IsVanished(name) || StreamerMode.Is(name)) return "";
            return string.IsNullOrEmpty(row.zone) ? row.biome ?? "" : row.zone;
        }

        /// <summary>
        /// First pass: every online member whose known location changed gets a new LastZone. Second
        /// pass: arrivals and departures get LastSeen stamped. Every guild touched is pushed once,
        /// and the list is saved once at the end.
        /// </summary>
        static void UpdatePresence()
        {
            HashSet<string> now = OnlineNames();
            var changed = new HashSet<Guild>();
            foreach (Guild g in _guilds)
            {
                foreach (GuildMember m in g.Members)
                {
                    if (!now.Contains(m.Name)) continue;
                    string zone = WhereIs(m.Name);
                    // An empty location, such as a hidden player, leaves the remembered LastZone
                    // as it was.
                    if (zone.Length > 0 && zone != m.LastZone)
                    {
                        m.LastZone = zone;
                        changed.Add(g);
                    }
                }
            }
            // The symmetric difference between the current and previous online sets: names that
            // just came online followed by names that just left.
            foreach (string name in now.Where(n => !_online.Contains(n)).Concat(_online.Where(n => !now.Contains(n))))
            {
                Guild g = GuildOf(name);
                if (g == null) continue;
                // GuildOf found the guild through Find, so Find returns the member here.
                g.Find(name).LastSeen = Now;
                if (now.Contains(name) && WhereIs(name).Length > 0)
                    g.Find(name).LastZone = WhereIs(name);
                changed.Add(g);
                // Only arrivals are announced, using the member's stored spelling and skipping the
                // arriving player.
                if (now.Contains(name))
                    Broadcast(g, g.Find(name).Name + " has come online.", name);
            }
            // Replaced only after the diff, so the next pass compares against this one.
            _online = now;
            foreach (Guild g in changed) Push(g);
            if (changed.Count > 0) Save();
        }

        /// <summary>
        /// Sends a routed RPC to the named player if online; offline names are dropped silently.
        /// </summary>
        internal static void Send(string name, string method, params object[] args)
        {
            long peer = PeerOf(name);
            if (peer != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(peer, method, args);
        }

        internal static void Tell(string name, string text) => Send(name, "ValheimMMO_GuildMsg", text);

        /// <summary>
        /// Tells every member except the one named by except, compared case-insensitively; a null
        /// except tells everyone.
        /// </summary>
        internal static void Broadcast(Guild g, string text, string except = null)
        {
            foreach (GuildMember m in g.Members)
                if (!string.Equals(m.Name, except, StringComparison.OrdinalIgnoreCase))
                    Tell(m.Name, text);
        }

        static void Push(Guild g) => PushAll(g);

        /// <summary>
        /// Each member gets their own push because View depends on the viewer: rank rights, officer
        /// notes and alts differ per viewer.
        /// </summary>
        internal static void PushAll(Guild g)
        {
            foreach (GuildMember m in g.Members) PushTo(m.Name);
        }

        /// <summary>
        /// Builds guild name to [colour, level] for every guild with an online member, plus badges
        /// of online visitors whose guild name isn't already taken by a local guild. A
        /// SortedDictionary keeps the key order stable, so the JSON string itself can serve as the
        /// change signature.
        /// </summary>
        static void SendLooks()
        {
            var looks = new SortedDictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            foreach (Guild g in _guilds)
                if (g.Members.Any(m => _online.Contains(m.Name)))
                    looks[g.Name] = new[] { GuildPerks.Effective(g.Colour, g.Name), GuildAchievements.LevelOf(g) };
            foreach (KeyValuePair<string, GuildView> badge in VisitBadges)
                if (_online.Contains(badge.Key) && !looks.ContainsKey(badge.Value.Name))
                    looks[badge.Value.Name] = new[] { badge.Value.Colour, badge.Value.Level };

            string json = JsonConvert.SerializeObject(looks);
            bool changed = json != _looksSig;
            _looksSig = json;

            // The host itself is included on a listen server, since it also draws the looks.
            var peers = new List<long>(ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.m_uid));
            if (!ZNet.instance.IsDedicated()) peers.Add(ZNet.GetUID());
            // Departed peers are forgotten, so a player who reconnects gets the looks again.
            LooksPeers.RemoveWhere(p => !peers.Contains(p));
            foreach (long peer in peers)
            {
                // When the looks changed every peer gets them; otherwise only peers not yet in
                // LooksPeers do.
                if (changed || !LooksPeers.Contains(peer))
                {
                    LooksPeers.Add(peer);
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_GuildLooks", json);
                }
            }
        }

        /// <summary>
        /// Exports the named character's guild as that character would see it, including their
        /// alts, for another realm to show as a badge. Returns null when they are in no guild.
        /// </summary>
        public static JObject VisitBadge(string name)
        {
            Guild g = GuildOf(name);
            return g != null ? JObject.FromObject(View(g, name)) : null;
        }

        /// <summary>
        /// A null view removes the visitor's badge. Otherwise the view is stored, with its Alts
        /// emptied because those characters belong to the home realm. An unreadable view is logged
        /// and leaves any earlier badge untouched.
        /// </summary>
        public static void VisitBadge(string name, JObject view)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (view == null)
            {
                VisitBadges.Remove(name);
            }
            else
            {
                try
                {
                    VisitBadges[name] = view.ToObject<GuildView>();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Guilds: a visitor's guild couldn't be read: " + e.Message);
                    return;
                }
                VisitBadges[name].Alts = new GuildView.Alt[0];
            }
            // Forces the next SendLooks to resend the looks to every peer, so the badge's colour
            // shows up or disappears.
            _looksSig = "";
            if (_guilds != null && ZNet.instance != null) PushTo(name);
        }

        /// <summary>
        /// A null name is looked up as "", and a missing badge gives null.
        /// </summary>
        public static string VisitGuildName(string name)
        {
            GuildView view;
            return VisitBadges.TryGetValue(name ?? "", out view) ? view.Name : null;
        }

        /// <summary>
        /// A visitor badge wins over local membership. A visitor-style name without a badge, or a
        /// player in no guild, gets "", which tells the client there is no guild.
        /// </summary>
        static void PushTo(string name)
        {
            GuildView badge;
            if (VisitBadges.TryGetValue(name, out badge))
            {
                Send(name, "ValheimMMO_GuildState", JsonConvert.SerializeObject(badge));
                return;
            }
            Guild g = CharacterServer.IsVisitorName(name) ? null : GuildOf(name);
            Send(name, "ValheimMMO_GuildState", g == null ? "" : JsonConvert.SerializeObject(View(g, name)));
        }

        /// <summary>
        /// Other characters on the same account, excluding GM characters and the named one, most
        /// recently played first. Empty when the character has no known account.
        /// </summary>
        static List<CharacterServer.Record> AltsOf(string name)
        {
            string account = CharacterServer.ByName(name)?.Account;
            if (string.IsNullOrEmpty(account)) return new List<CharacterServer.Record>();
            return CharacterServer.All
                .Where(r => r.Account == account && !r.Gm && !string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.LastPlayed)
                .ToList();
        }

        /// <summary>
        /// A missing Kicked list counts as nobody kicked.
        /// </summary>
        static bool WasKicked(Guild g, string name)
            => g.Kicked != null && g.Kicked.Contains(name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null means the alt can be added. Otherwise it gives the reason shown in the "Not added"
        /// list; a kicked alt needs a real invite.
        /// </summary>
        static string AltProblem(Guild g, string alt)
        {
            Guild current = GuildOf(alt);
            if (ReferenceEquals(current, g)) return "already a member";
            if (current != null) return "in <" + current.Name + ">";
            if (WasKicked(g, alt)) return "was removed: needs an invite";
            return null;
        }

        /// <summary>
        /// Fills in RankPerms when Normalize changes it or when the guild has none yet, so View and
        /// Can always have a list.
        /// </summary>
        internal static void EnsureRanks(Guild g)
        {
            List<int> perms = g.RankPerms;
            if (GuildRanks.Normalize(g.Ranks, ref perms) || g.RankPerms == null)
                g.RankPerms = perms;
        }

        /// <summary>
        /// Builds the state one viewer sees. The viewer must be a member of g, because self is
        /// dereferenced; callers get g from GuildOf(viewer). MyPerms clamps the rank into
        /// RankPerms. Officer notes are blanked unless the viewer's rank may read officer chat, and
        /// Mine marks the viewer's own alts in the roster.
        /// </summary>
        static GuildView View(Guild g, string viewer)
        {
            EnsureRanks(g);
            HashSet<string> online = OnlineNames();
            List<CharacterServer.Record> alts = AltsOf(viewer);
            GuildMember self = g.Find(viewer);
            return new GuildView
            {
                Alts = alts.Select(r => new GuildView.Alt
                {
                    Name = r.Name, ClassId = r.ClassId, Level = r.Level, Problem = AltProblem(g, r.Name) ?? ""
                }).ToArray(),
                Name = g.Name,
                Motd = g.Motd,
                MotdBy = g.MotdBy ?? "",
                MotdAt = g.MotdChanged,
                Ranks = g.Ranks.ToArray(),
                MyRank = self.Rank,
                Created = g.Created,
                RankPerms = g.RankPerms.ToArray(),
                MyPerms = g.RankPerms[Mathf.Clamp(self.Rank, 0, g.RankPerms.Count - 1)],
                Colour = GuildPerks.Effective(g.Colour, g.Name),
                Level = GuildAchievements.LevelOf(g),
                Points = GuildAchievements.TotalPoints(g),
                NextAt = GuildPerks.NextAt(GuildAchievements.LevelOf(g)),
                Achs = GuildAchievements.RowsOf(g).ToArray(),
                Members = g.Members.OrderBy(m => m.Rank).ThenBy(m => m.Name).Select(m => new GuildView.Member
                {
                    Name = m.Name,
                    Rank = m.Rank,
                    Level = m.Level,
                    ClassId = m.ClassId,
                    Online = online.Contains(m.Name),
                    LastSeen = m.LastSeen,
                    Zone = online.Contains(m.Name) ? WhereIs(m.Name) : "",
                    LastZone = m.LastZone ?? "",
                    PublicNote = m.PublicNote ?? "",
                    OfficerNote = Can(g, self, GuildPerm.OfficerChatRead) ? m.OfficerNote ?? "" : "",
                    Mine = alts.Any(a => string.Equals(a.Name, m.Name, StringComparison.OrdinalIgnoreCase))
                }).ToArray()
            };
        }

        /// <summary>
        /// Same view a member would be pushed, or null when the name is in no guild or nothing is
        /// loaded.
        /// </summary>
        public static GuildView TestView(string name)
        {
            Guild g = _guilds == null ? null : GuildOf(name);
            return g != null ? View(g, name) : null;
        }

        /// <summary>
        /// Reloads the current world's file and returns the guild count, or -1 when no world is
        /// loaded.
        /// </summary>
        public static int TestReload()
        {
            if (_world == null) return -1;
            Load(_world);
            return _guilds?.Count ?? -1;
        }

        /// <summary>
        /// Entry point for every guild request RPC. Unknown senders and requests before loading are
        /// ignored. hall_gold from anyone but the escrow host goes through the escrow path; all
        /// other requests are handled directly and any reply is told back to the sender.
        /// </summary>
        static void RPC_Request(long sender, string op, string arg)
        {
            if (_guilds == null) return;
            string me = NameOf(sender);
            if (string.IsNullOrEmpty(me)) return;
            arg = (arg ?? "").Trim();

            if (op == "hall_gold" && !EscrowLedger.IsHost(sender))
            {
                if (!FeatureSwitches.Guilds || !FeatureSwitches.GuildHalls)
                {
                    string[] parts = arg.Split('|');
                    long id;
                    // When guilds or halls are switched off, the escrow is still ended, using the
                    // id after '|' or 0 when it is missing or unparsable, so nothing stays held.
                    EscrowLedger.End(sender, parts.Length > 1 && long.TryParse(parts[1], out id) ? id : 0L, true, null);
                    Tell(me, FeatureSwitches.Off("The guild hall"));
                    return;
                }
                TreasuryGold(sender, me, arg);
                return;
            }

            string reply;
            try
            {
                // Strip drops the "|id" part of hall_gold so Handle sees only the amount. Any
                // exception becomes the reply instead of escaping the RPC.
                reply = Handle(me, op, Strip(op, arg));
            }
            catch (Exception e)
            {
                reply = "Guild error: " + e.Message;
                Plugin.Log.LogError(e);
            }
            // A null or empty reply means the handler already told the player or has nothing to
            // say.
            if (!string.IsNullOrEmpty(reply)) Tell(me, reply);
        }

        /// <summary>
        /// Only hall_gold carries an id: "500|42" becomes "500"; every other op is passed through
        /// unchanged.
        /// </summary>
        static string Strip(string op, string arg)
        {
            if (op != "hall_gold" || arg.IndexOf('|') < 0) return arg;
            return arg.Substring(0, arg.IndexOf('|'));
        }

        /// <summary>
        /// The argument is "amount|id". An amount outside 1 to 10,000,000, or one that isn't a
        /// number, ends the escrow straight away; for example "0|7" ends escrow 7 with the range
        /// message.
        /// </summary>
        static void TreasuryGold(long sender, string me, string arg)
        {
            string[] parts = arg.Split('|');
            long parsedId;
            long id = parts.Length > 1 && long.TryParse(parts[1], out parsedId) ? parsedId : 0L;
            long amount;
            if (!long.TryParse(parts[0], out amount) || amount <= 0L || amount > 10000000L)
            {
                EscrowLedger.End(sender, id, true, null);
                Tell(me, "Give between 1c and 1,000g.");
                return;
            }
            // A non-null result from Hold is an immediate refusal. Otherwise the first callback
            // handles the deposit and ends the escrow with false, and the second ends it with true
            // and tells the reason; a null reason does nothing.
            string refused = EscrowLedger.Hold(sender, "guild treasury", new EscrowClaim { Gold = amount },
                () =>
                {
                    string reply;
                    try
                    {
                        reply = Handle(me, "hall_gold", parts[0]);
                    }
                    catch (Exception e)
                    {
                        reply = "Guild error: " + e.Message;
                        Plugin.Log.LogError(e);
                    }
                    EscrowLedger.End(sender, id, false, null);
                    if (!string.IsNullOrEmpty(reply)) Tell(me, reply);
                },
                why =>
                {
                    if (why == null) return;
                    EscrowLedger.End(sender, id, true, why);
                    Tell(me, why);
                });
            if (refused == null) return;
            EscrowLedger.End(sender, id, true, refused);
            Tell(me, refused);
        }

        /// <summary>
        /// Public so other server code can drive the same commands by name. Checks run in order:
        /// visitor rules first, then feature switches, then the op itself. The return value is the
        /// text to tell the player, or null when nothing should be said.
        /// </summary>
        public static string Handle(string me, string op, string arg)
        {
            // Visitors may refresh their badge and use guild chat through their badge. Any op that
            // would change guilds is refused with an explanation, and other ops are ignored.
            if (CharacterServer.IsVisitorName(me))
            {
                if (op == "roster") { PushTo(me); return null; }
                if (op == "me") return null;
                if (op == "chat" && VisitBadges.ContainsKey(me)) return VisitChat.GuildSay(me, arg);
                bool changes = op == "create" || op == "invite" || op == "addalts" || op == "accept" || op == "leave"
                               || op == "kick" || op == "promote" || op == "demote" || op == "leader" || op == "motd"
                               || op == "disband" || op == "colour" || op.StartsWith("hall", StringComparison.Ordinal);
                return changes ? "Visitors from other realms can't change guilds here: your guild is at home." : null;
            }
            // With guilds switched off, roster, me and hall_gold still run; hall_gold has its own
            // switch check in RPC_Request.
            if (!FeatureSwitches.Guilds && op != "roster" && op != "me" && op != "hall_gold")
                return FeatureSwitches.Off("Guilds");
            if (op == "colour" && !FeatureSwitches.GuildPerks)
                return FeatureSwitches.Off("Guild colours");

            Guild guild = GuildOf(me);
            GuildMember self = guild?.Find(me);
            switch (op)
            {
                case "roster":
                    // Forgetting the requester's peer makes the next SendLooks send them the looks
                    // again along with their fresh roster.
                    LooksPeers.Remove(PeerOf(me));
                    PushTo(me);
                    return null;

                // The argument is "level|classId". A level that isn't a number is ignored, but the
                // class and LastSeen are still updated; "75|x" stores level 60 because of the 1 to
                // 60 clamp.
                case "me":
                {
                    if (self == null) return null;
                    string[] parts = arg.Split('|');
                    int level;
                    if (int.TryParse(parts[0], out level)) self.Level = Mathf.Clamp(level, 1, 60);
                    if (parts.Length > 1) self.ClassId = parts[1];
                    self.LastSeen = Now;
                    Save();
                    Push(guild);
                    return null;
                }

                case "create":
                {
                    if (guild != null) return "You are already in <" + guild.Name + ">.";
                    // Double spaces are rejected on top of NameRule, whose middle part would allow
                    // them.
                    if (!NameRule.IsMatch(arg) || arg.Contains("  "))
                        return "Guild names are 3-24 letters, digits, spaces, ' or -.";
                    // Names must be unique ignoring case, so "Wolves" blocks "wolves".
                    if (_guilds.Any(g => string.Equals(g.Name, arg, StringComparison.OrdinalIgnoreCase)))
                        return "A guild named <" + arg + "> already exists.";
                    var founded = new Guild { Name = arg, Created = Now };
                    EnsureRanks(founded);
                    founded.Members.Add(new GuildMember { Name = me, Rank = 0, Joined = Now, LastSeen = Now });
                    _guilds.Add(founded);
                    Save();
                    PushTo(me);
                    return "You founded <" + founded.Name + ">. Invite players with  ginvite <name>.";
                }

                // Needs the Invite right and room in the guild. The invitee must be online, and
                // the peer's own spelling of the name is used from then on. A newer invite
                // replaces any pending one for that player.
                case "invite":
                {
                    if (self == null) return "You are not in a guild.";
                    if (!Can(guild, self, GuildPerm.Invite)) return "Your rank can't invite players.";
                    if (guild.Members.Count >= MaxMembers) return "Your guild is full.";
                    long peer = PeerOf(arg);
                    if (peer == 0L) return arg + " is not online.";
                    string invitee = ZNet.instance.GetPeer(peer)?.m_playerName ?? arg;
                    if (GuildOf(invitee) != null) return invitee + " is already in a guild.";
                    Invites[invitee] = new Invite { Guild = guild.Name, From = me, Expires = Time.time + InviteSeconds };
                    Send(invitee, "ValheimMMO_GuildInvite", me, guild.Name);
                    return "Invited " + invitee + " to <" + guild.Name + ">.";
                }

                // The argument is an optional comma-separated list of the sender's alts; an empty
                // argument means all of them. Each eligible alt joins at the lowest rank with its
                // stored level and class.
                case "addalts":
                {
                    if (self == null) return "You are not in a guild.";
                    if (!Can(guild, self, GuildPerm.Invite)) return "Your rank can't add characters.";
                    List<CharacterServer.Record> alts = AltsOf(me);
                    if (alts.Count == 0) return "You have no other characters on this realm.";
                    var wanted = new HashSet<string>(
                        arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                    var added = new List<string>();
                    string skipped = null;
                    foreach (CharacterServer.Record alt in alts)
                    {
                        if (wanted.Count > 0 && !wanted.Contains(alt.Name)) continue;
                        string problem = AltProblem(guild, alt.Name);
                        // The full check runs per alt as members are added: with 99 members and
                        // two alts, the first joins and the second is skipped as full.
                        if (problem == null && guild.Members.Count >= MaxMembers) problem = "the guild is full";
                        if (problem != null)
                        {
                            // Skipped alts build up as "Name (reason)" entries separated by "; ".
                            skipped = (skipped == null ? "" : skipped + "; ") + alt.Name + " (" + problem + ")";
                            continue;
                        }
                        guild.Members.Add(new GuildMember
                        {
                            Name = alt.Name, Rank = guild.Ranks.Count - 1, Level = alt.Level, ClassId = alt.ClassId ?? "",
                            Joined = Now, LastSeen = alt.LastPlayed
                        });
                        added.Add(alt.Name);
                    }
                    if (added.Count > 0)
                    {
                        Save();
                        Broadcast(guild, string.Join(", ", added.ToArray()) + " joined the guild (characters of " + me + ").", me);
                        foreach (string name in added)
                            Tell(name, "You were added to <" + guild.Name + "> by " + me + ".");
                        Push(guild);
                    }
                    return (added.Count > 0 ? "Added " + string.Join(", ", added.ToArray()) + " to <" + guild.Name + ">."
                                            : "Nobody was added.")
                           + (skipped != null ? " Not added: " + skipped + "." : "");
                }

                // An expired invite is removed and treated as none. Accepting clears the player
                // from the guild's Kicked list, so the real invite overrides an earlier removal
                // for later alt checks.
                case "accept":
                {
                    if (guild != null) return "You are already in <" + guild.Name + ">.";
                    Invite inv;
                    if (!Invites.TryGetValue(me, out inv) || inv.Expires < Time.time)
                    {
                        Invites.Remove(me);
                        return "You have no guild invite.";
                    }
                    Invites.Remove(me);
                    // The guild is found by the exact name stored in the invite; a guild disbanded
                    // since then gives "no longer exists".
                    Guild joined = _guilds.FirstOrDefault(g => g.Name == inv.Guild);
                    if (joined == null) return "That guild no longer exists.";
                    if (joined.Members.Count >= MaxMembers) return "<" + joined.Name + "> is full.";
                    joined.Kicked?.RemoveAll(k => string.Equals(k, me, StringComparison.OrdinalIgnoreCase));
                    joined.Members.Add(new GuildMember { Name = me, Rank = joined.Ranks.Count - 1, Joined = Now, LastSeen = Now });
                    Save();
                    Broadcast(joined, me + " has joined the guild.", me);
                    Push(joined);
                    return "You joined <" + joined.Name + ">.";
                }

                // Expiry isn't checked here, so even a stale invite is removed and its sender
                // told. With no invite at all, nothing is said.
                case "decline":
                {
                    Invite inv;
                    if (!Invites.TryGetValue(me, out inv)) return null;
                    Invites.Remove(me);
                    Tell(inv.From, me + " declined your guild invite.");
                    return "Guild invite declined.";
                }

                // A Guild Master may only leave when alone, in which case leaving disbands the
                // guild, and GuildBankServer can block that too.
                case "leave":
                    if (self == null) return "You are not in a guild.";
                    if (self.Rank == 0 && guild.Members.Count > 1)
                        return "Make someone else Guild Master first (gleader <name>), or disband the guild.";
                    if (guild.Members.Count == 1) return Disband(guild, me);
                    guild.Members.Remove(self);
                    Save();
                    // Pushed after removal, so the leaver receives the empty "no guild" state.
                    PushTo(me);
                    Broadcast(guild, me + " has left the guild.");
                    Push(guild);
                    return "You left <" + guild.Name + ">.";

                // Needs the Kick right and a rank that GuildRanks.Outranks places above the
                // target's. The target is recorded in Kicked so their alts can't be re-added
                // without an invite.
                case "kick":
                {
                    if (self == null) return "You are not in a guild.";
                    GuildMember target = guild.Find(arg);
                    if (target == null) return arg + " is not in your guild.";
                    if (!Can(guild, self, GuildPerm.Kick) || !GuildRanks.Outranks(self.Rank, target.Rank))
                        return "You cannot remove " + target.Name + ".";
                    guild.Members.Remove(target);
                    if (!WasKicked(guild, target.Name)) guild.Kicked.Add(target.Name);
                    // Keeps Kicked at most MaxPitch entries by dropping the oldest name first.
                    if (guild.Kicked.Count > MaxPitch) guild.Kicked.RemoveAt(0);
                    Save();
                    PushTo(target.Name);
                    Tell(target.Name, "You were removed from <" + guild.Name + "> by " + me + ".");
                    Broadcast(guild, target.Name + " was removed from the guild by " + By(me) + ".", me);
                    Push(guild);
                    return "Removed " + target.Name + " from the guild.";
                }

                // Promote lowers the rank index and demote raises it. An Officer (rank 1) can move
                // a rank-3 member to 2. Promoting a rank-2 member would reach 1, which is not
                // below the Officer's own rank, so it is refused; the message names the highest
                // rank this player may grant, Ranks[self.Rank + 1].
                case "demote":
                case "promote":
                {
                    if (self == null) return "You are not in a guild.";
                    GuildMember target = guild.Find(arg);
                    if (target == null) return arg + " is not in your guild.";
                    if (!Can(guild, self, GuildPerm.Promote) || !GuildRanks.Outranks(self.Rank, target.Rank))
                        return "You cannot change " + target.Name + "'s rank.";
                    int rank = target.Rank + (op == "promote" ? -1 : 1);
                    if (op == "promote" && rank <= self.Rank)
                        return target.Name + " cannot be promoted above " + guild.Ranks[self.Rank + 1] + " by you.";
                    // Demoting past the last index is refused; only rank counts can be added or
                    // removed through RankOp.
                    if (rank >= guild.Ranks.Count) return target.Name + " already has the lowest rank.";
                    target.Rank = rank;
                    Save();
                    GuildBankServer.NoteRank(guild, By(me), op + "d " + target.Name + " to " + guild.Ranks[rank]);
                    Broadcast(guild, By(me) + " has " + op + "d " + target.Name + " to " + guild.Ranks[rank] + ".");
                    Push(guild);
                    return null;
                }

                // Only rank 0 may hand over leadership. The heir becomes rank 0 and the old leader
                // drops to OfficerRank, so there is again exactly one rank 0 when there was one
                // before.
                case "leader":
                {
                    if (self == null || self.Rank != 0) return "Only the Guild Master can pass on leadership.";
                    GuildMember heir = guild.Find(arg);
                    if (heir == null || ReferenceEquals(heir, self)) return arg + " is not in your guild.";
                    heir.Rank = 0;
                    self.Rank = OfficerRank;
                    Save();
                    GuildBankServer.NoteRank(guild, me, "made " + heir.Name + " Guild Master");
                    Broadcast(guild, heir.Name + " is the new Guild Master.");
                    Push(guild);
                    return null;
                }

                // The message is cleaned and capped at MaxPitch characters before being stored,
                // broadcast and pushed.
                case "motd":
                    if (self == null) return "You are not in a guild.";
                    if (!Can(guild, self, GuildPerm.EditMotd)) return "Your rank can't set the message of the day.";
                    guild.Motd = ChatChannels.Clean(arg, true, MaxPitch);
                    guild.MotdChanged = Now;
                    guild.MotdBy = self.Name;
                    Save();
                    Broadcast(guild, ViaDiscord ? "Message of the day (set by " + By(me) + "): " + guild.Motd
                                                : "Message of the day: " + guild.Motd);
                    Push(guild);
                    return null;

                // "off" stops recruiting. Any other argument is the pitch, which must be at least
                // 10 characters after CleanPitch. Recruiting changes are broadcast but not pushed
                // as state.
                case "recruit":
                {
                    if (self == null) return "You are not in a guild.";
                    if (!Can(guild, self, GuildPerm.ManageGuild)) return "Your rank can't change the guild's recruiting.";
                    if (string.Equals(arg, "off", StringComparison.OrdinalIgnoreCase))
                    {
                        guild.Recruiting = false;
                        guild.PitchChanged = Now;
                        Save();
                        Broadcast(guild, By(me) + " stopped recruiting.");
                        return null;
                    }
                    string pitch = CleanPitch(arg);
                    if (pitch.Length < 10)
                        return "Write a short pitch of at least 10 letters: what your guild is about and who it wants.";
                    guild.Recruiting = true;
                    guild.Pitch = pitch;
                    guild.PitchChanged = Now;
                    Save();
                    Broadcast(guild, By(me) + " is recruiting: " + pitch);
                    return null;
                }

                case "applications":
                {
                    if (self == null) return "You are not in a guild.";
                    if (!Can(guild, self, GuildPerm.ManageGuild)) return "Your rank can't see applications.";
                    // Lists the pending applications from GuildDiscord as "Name (Lv n) "message"",
                    // leaving the quotes out when the message is empty.
                    List<GuildApplication> pending = GuildDiscord.Pending(guild);
                    if (pending.Count == 0) return "No applications are waiting.";
                    return "Applications: " + string.Join("; ", pending.Select(a => string.Format("{0} (Lv {1}){2}",
                               a.Character, a.Level, a.Message.Length > 0 ? " \"" + a.Message + "\"" : "")).ToArray())
                           + ". gapprove <name> or gdeny <name>.";
                }

                case "approve":
                case "deny":
                {
                    if (self == null) return "You are not in a guild.";
                    // The argument is "name|message", split at the first '|' only, so the message
                    // may itself contain '|'.
                    string[] parts = arg.Split(new[] { '|' }, 2);
                    bool decided;
                    GuildApplication application;
                    return GuildDiscord.Decide(me, guild, self, parts[0].Trim(), op == "approve",
                                               parts.Length > 1 ? parts[1] : "", out decided, out application);
                }

                // Only rank 0 may disband, and Disband may still be blocked by the guild bank.
                case "disband":
                    if (self == null || self.Rank != 0) return "Only the Guild Master can disband the guild.";
                    return Disband(guild, me);

                case "colour":
                {
                    if (self == null) return "You are not in a guild.";
                    if (!Can(guild, self, GuildPerm.ManageGuild)) return "Your rank can't pick the guild colour.";
                    int colour;
                    // The argument is a palette index, which must also be unlocked at the guild's
                    // current achievement level.
                    if (!int.TryParse(arg, out colour) || colour < 0 || colour >= GuildPerks.Palette.Length)
                        return "That is not a guild colour.";
                    int level = GuildAchievements.LevelOf(guild);
                    if (!GuildPerks.Allowed(colour, level))
                        return string.Format("{0} unlocks at guild level {1}.",
                                             GuildPerks.Palette[colour].Name, GuildPerks.Palette[colour].MinLevel);
                    guild.Colour = colour;
                    Save();
                    Broadcast(guild, me + " set the guild colour to " + GuildPerks.Palette[colour].Name + ".");
                    PushAll(guild);
                    return null;
                }

                // All rank editing goes to RankOp, which is restricted to the Guild Master.
                case "rankadd":
                case "rankdel":
                case "rankname":
                case "rankmove":
                case "rankperm":
                    return RankOp(guild, self, me, op, arg);

                // The argument is "name|text". Each note type has its own right. A non-empty note
                // is saved silently, while an empty one clears the note and confirms.
                case "onote":
                case "note":
                {
                    if (self == null) return "You are not in a guild.";
                    bool officer = op == "onote";
                    string[] parts = arg.Split(new[] { '|' }, 2);
                    GuildMember target = guild.Find(parts[0].Trim());
                    if (target == null) return parts[0].Trim() + " is not in your guild.";
                    if (!Can(guild, self, officer ? GuildPerm.EditOfficerNote : GuildPerm.EditPublicNote))
                        return officer ? "Your rank can't edit officer notes." : "Your rank can't edit public notes.";
                    string note = GuildRanks.CleanNote(parts.Length > 1 ? parts[1] : "");
                    if (officer) target.OfficerNote = note;
                    else target.PublicNote = note;
                    Save();
                    Push(guild);
                    if (note.Length != 0) return null;
                    return "Cleared the " + (officer ? "officer " : "") + "note of " + target.Name + ".";
                }

                case "chat":
                    return ChatServer.Handle(me, "guild", arg, "");

                // Any other op starting with "hall" goes to the guild hall server together with
                // the sender's guild and member, which may be null.
                default:
                    if (op.StartsWith("hall", StringComparison.Ordinal))
                        return GuildHallServer.Handle(me, guild, self, op, arg);
                    return "Unknown guild command '" + op + "'.";
            }
        }

        /// <summary>
        /// Guild Master only. The argument is "rank|value" for every op except rankadd, whose whole
        /// argument is the new name. Rank 0 may be renamed but never moved, removed or given new
        /// rights. Every successful change is saved, broadcast and pushed to all members.
        /// </summary>
        static string RankOp(Guild g, GuildMember self, string me, string op, string arg)
        {
            if (self == null) return "You are not in a guild.";
            if (self.Rank != 0) return "Only the Guild Master can change the ranks.";
            string[] parts = arg.Split(new[] { '|' }, 2);
            int rank = -1;
            if (op != "rankadd" && (!int.TryParse(parts[0], out rank) || rank < 0 || rank >= g.Ranks.Count))
                return "That rank doesn't exist.";
            if (op != "rankadd" && op != "rankname" && rank == 0)
                return "The Guild Master's rank can't be changed.";
            string value = parts.Length > 1 ? parts[1] : "";

            switch (op)
            {
                case "rankname":
                {
                    // CleanName returning null means the name was not acceptable; NameTaken skips
                    // the rank being renamed, so keeping the same name is allowed.
                    string name = GuildRanks.CleanName(value);
                    if (name == null) return "Rank names are 1-20 letters, digits, spaces, ' or -.";
                    if (GuildRanks.NameTaken(g.Ranks, name, rank)) return "There is already a rank called " + name + ".";
                    string old = g.Ranks[rank];
                    g.Ranks[rank] = name;
                    GuildBankServer.NoteRank(g, By(me), "renamed rank " + old + " to " + name);
                    break;
                }
                case "rankadd":
                {
                    // Ranks are capped at nine.
                    if (g.Ranks.Count >= 9) return string.Format("A guild has at most {0} ranks.", 9);
                    string name = GuildRanks.CleanName(arg);
                    if (name == null) return "Rank names are 1-20 letters, digits, spaces, ' or -.";
                    if (GuildRanks.NameTaken(g.Ranks, name, -1)) return "There is already a rank called " + name + ".";
                    // The new rank goes just above the lowest rank, which stays last: with [GM,
                    // Officer, Veteran, Member, Initiate] a new "Recruit" takes index 4 and
                    // Initiate moves to 5. Members and rights are remapped before Insert because
                    // the maps are built from the old count; n => 0 is passed as freshPerms.
                    int at = g.Ranks.Count - 1;
                    ApplyRankMap(g, GuildRanks.InsertMap(g.Ranks.Count, at), g.Ranks.Count + 1, n => 0);
                    g.Ranks.Insert(at, name);
                    GuildBankServer.NoteRank(g, By(me), "added rank " + name);
                    break;
                }
                case "rankdel":
                {
                    // At least two ranks must remain. The removed index is passed as skip to the
                    // rights and bank remaps, and member ranks follow RemoveMap.
                    if (g.Ranks.Count <= 2) return "A guild needs at least two ranks.";
                    string removed = g.Ranks[rank];
                    ApplyRankMap(g, GuildRanks.RemoveMap(g.Ranks.Count, rank), g.Ranks.Count - 1, n => 0, rank);
                    g.Ranks.RemoveAt(rank);
                    GuildBankServer.NoteRank(g, By(me), "removed rank " + removed);
                    break;
                }
                case "rankmove":
                {
                    // "up" moves one index towards the top and "down" one towards the bottom;
                    // anything else gives step 0 and is refused.
                    int step = string.Equals(value, "up", StringComparison.OrdinalIgnoreCase) ? -1
                             : string.Equals(value, "down", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    int target = rank + step;
                    if (target == rank) return "Move a rank up or down.";
                    // Targets run from 1 to Count - 1, so nothing can move into the Guild Master's
                    // slot. With five ranks, moving rank 1 up gives target 0 and is refused, and
                    // moving rank 4 down gives 5 and is refused as already lowest.
                    if (target < 1 || target >= g.Ranks.Count)
                        return target >= 1 ? "It is already the lowest rank." : "No rank goes above the Guild Master's.";
                    string moved = g.Ranks[rank];
                    ApplyRankMap(g, GuildRanks.MoveMap(g.Ranks.Count, rank, target), g.Ranks.Count, n => 0);
                    g.Ranks.RemoveAt(rank);
                    g.Ranks.Insert(target, moved);
                    GuildBankServer.NoteRank(g, By(me), "moved rank " + moved + " " + value);
                    break;
                }
                case "rankperm":
                {
                    int perms;
                    if (!int.TryParse(value, out perms)) return "Bad rights.";
                    // Only the low 11 bits are kept, so any number maps into 0 to 2047. An
                    // unchanged value returns early without saving or announcing anything.
                    perms &= 2047;
                    if (g.RankPerms[rank] == perms) return null;
                    g.RankPerms[rank] = perms;
                    GuildBankServer.NoteRank(g, By(me), "changed the rights of " + g.Ranks[rank]);
                    break;
                }
            }

            Save();
            Broadcast(g, By(me) + " changed the guild's ranks.", me);
            PushAll(g);
            return null;
        }

        /// <summary>
        /// The map is indexed by old rank and gives the new rank. Member ranks are clamped into the
        /// map's range first, so an out-of-range rank still maps somewhere. The same map then
        /// reshapes RankPerms and the guild bank's per-rank data.
        /// </summary>
        static void ApplyRankMap(Guild g, int[] map, int newCount, Func<int, int> freshPerms, int skip = -1)
        {
            foreach (GuildMember m in g.Members)
                m.Rank = map[Mathf.Clamp(m.Rank, 0, map.Length - 1)];
            g.RankPerms = GuildRanks.Remap<int>(g.RankPerms, map, newCount, freshPerms, skip);
            GuildBankServer.RemapRanks(g, map, newCount, skip);
        }

        /// <summary>
        /// Replaces angle brackets and control or other invisible characters with spaces, collapses
        /// whitespace runs, trims, and cuts to MaxPitch characters before trimming again. "
        /// Hi&lt;b&gt;\n all " becomes "Hi b all".
        /// </summary>
        public static string CleanPitch(string text)
        {
            text = Regex.Replace(text ?? "", @"[<>\p{C}]", " ");
            text = Regex.Replace(text, @"\s+", " ").Trim();
            if (text.Length <= MaxPitch) return text;
            return text.Substring(0, MaxPitch).TrimEnd();
        }

        /// <summary>
        /// Picks a successor other than the leaving character and GM characters: lowest rank first,
        /// then earliest joined, then most recently seen, where an online member counts as seen
        /// now. Returns null when nobody qualifies.
        /// </summary>
        public static GuildMember HeirOf(Guild g, string leaving)
        {
            if (g == null) return null;
            long now = Now;
            return g.Members
                .Where(m => !string.Equals(m.Name, leaving, StringComparison.OrdinalIgnoreCase) && !CharacterServer.IsGmName(m.Name))
                .OrderBy(m => m.Rank)
                .ThenBy(m => m.Joined)
                .ThenByDescending(m => _online.Contains(m.Name) ? now : m.LastSeen)
                .FirstOrDefault();
        }

        /// <summary>
        /// Called when a character moves to another realm. It returns null when the character is in
        /// no guild; otherwise it returns a short summary of what happened to their membership.
        /// </summary>
        public static string DepartForTransfer(string name, string realmName)
        {
            Guild g = GuildOf(name);
            GuildMember self = g?.Find(name);
            if (self == null) return null;
            // A last member disbands the guild. If the guild is still in the list afterwards, the
            // disband was blocked and the character stays listed, with the blocking reason
            // included in the result.
            if (g.Members.Count == 1)
            {
                string outcome = Disband(g, self.Name);
                if (_guilds.Contains(g))
                    return "still listed in <" + g.Name + ">, its last member: " + outcome;
                return "left <" + g.Name + ">, its last member: the guild was disbanded";
            }
            string notice = self.Name + " has moved to " + realmName + ".";
            // The rank name lookup is clamped so a stale rank index still names a real rank.
            string result = "left <" + g.Name + "> (" + g.Ranks[Math.Min(self.Rank, g.Ranks.Count - 1)] + ")";
            if (self.Rank == 0)
            {
                // A departing Guild Master hands rank 0 to HeirOf's pick, or to the first other
                // member when only GM characters remain. The guild then has at least two members,
                // so someone other than the leaver always exists.
                GuildMember heir = HeirOf(g, self.Name) ?? g.Members.First(m => !ReferenceEquals(m, self));
                heir.Rank = 0;
                notice = notice + " " + heir.Name + " is the new Guild Master.";
                result = result + "; " + heir.Name + " is the new Guild Master";
            }
            g.Members.Remove(self);
            Save();
            Broadcast(g, notice);
            Push(g);
            return result;
        }

        /// <summary>
        /// A non-null result from GuildBankServer.BeforeDisband blocks the disband and is returned
        /// as the reply. Otherwise the bank and hall are notified, the guild is removed and saved,
        /// and only then is each former member pushed: GuildOf no longer finds them, so each
        /// receives the empty state, and everyone but the disbander is told.
        /// </summary>
        static string Disband(Guild g, string by)
        {
            string blocked = GuildBankServer.BeforeDisband(g);
            if (blocked != null) return blocked;
            GuildBankServer.OnDisband(g, by);
            GuildHallServer.OnDisband(g);
            _guilds.Remove(g);
            Save();
            foreach (GuildMember m in g.Members)
            {
                PushTo(m.Name);
                if (!string.Equals(m.Name, by, StringComparison.OrdinalIgnoreCase))
                    Tell(m.Name, "<" + g.Name + "> was disbanded by " + by + ".");
            }
            return "<" + g.Name + "> has been disbanded.";
        }
    }
}
