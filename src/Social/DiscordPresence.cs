using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Building;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.World;
using ValheimMMO.WowHud;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace ValheimMMO.Social
{
    /// <summary>
    /// Shows what the player is doing on their Discord profile: the zone or dungeon they're in, the
    /// class and level, the party.
    /// It speaks Discord's rich presence IPC over the pipe the local Discord app listens on, so
    /// there's no SDK and no native code: it needs the app on the computer. On by default; the
    /// player can switch it off in the client's settings.
    ///
    /// The application id tells Discord whose icons and art to draw. A player who wants their own
    /// art fills [Discord] ApplicationId in the config. A realm recommends its one in
    /// [Discord] RealmApplicationId, and the client remembers the last id, website and invite a
    /// realm recommended, so the next run already shows the art and the buttons. Without an id at
    /// all, the presence is off.
    /// None of that can hang the game: the pipe work is one background thread. On the game
    /// thread the client only builds the activity JSON and hands it to that thread. A failed
    /// connection is retried after 5 s, backing off by doubling up to once a minute.
    /// </summary>
    public static class DiscordPresence
    {
        public const float SendEvery = 15;                      // seconds between two presence updates at most
        public const string LargeImage = "realm_logo";          // art the application uploads under this name
        public const string ClassImagePrefix = "class_";        // one per class: class_<id>

        // Per-player settings, bound on clients only.
        private static ConfigEntry<bool> _enabled, _showZone, _showParty;
        private static ConfigEntry<string> _appId;
        private static ConfigEntry<string> _rememberedAppId, _rememberedWebsite, _rememberedInvite;
        private static ConfigEntry<string> _realmAppId, _realmWebsite, _realmInvite;  // recommended by a realm

        private static float _nextBuild;
        private static bool _loggedNoId;

        // Everything the background thread shares with the game thread, one small lock.
        private static readonly object Gate = new object();
        private static string _wantAppId, _wantActivity;   // the background thread's orders

        public const string DefaultApplicationId = "YOUR_DISCORD_APPLICATION_ID";

        private static Thread _thread;
        private static volatile bool _running;
        private static string _pipeName;
        private static string _lastSent;
        private static string _lastError;
        private static string _connectedAppId;
        private static bool _connected;
        private static bool _ready;
        private static long _lastSentAt;
        private static long _sends;

        public static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>Switches the presence on or off.</summary>
        public static void Toggle() { if (_enabled != null) _enabled.Value = !_enabled.Value; }

        /// <summary>Plugin boot: the realm's recommendations everywhere, the per-player settings
        /// on clients only.</summary>
        public static void Bind(ConfigFile config)
        {
            // What a realm recommends: the application id, the website and the Discord invite
            // the presence's buttons open.
            _realmAppId = ServerConfig.Bind(config, "Discord", "RealmApplicationId", DefaultApplicationId,
                "Discord application id for players' Rich Presence (the application's art assets: realm_logo, class_<class id>); empty: none");
            _realmWebsite = ServerConfig.Bind(config, "Discord", "RealmWebsite", "https://www.realm.example",
                "Website for the Play ValheimMMO button in players' Rich Presence (https only; empty: no button)");
            _realmInvite = ServerConfig.Bind(config, "Discord", "RealmInvite", "https://www.realm.example/discord",
                "Invite link for the Join the Discord button in players' Rich Presence (https only; empty: no button)");
            if (TestBridge.IsServer) return;

            _enabled = config.Bind("Discord", "RichPresence", true,
                "Show what you're doing in ValheimMMO on your Discord profile (needs the Discord app on this computer)");
            _appId = config.Bind("Discord", "ApplicationId", "",
                "Your own Discord application id for Rich Presence; empty: the one the realm recommends");
            _showZone = config.Bind("Discord", "ShowZone", true, "Rich Presence shows the zone, dungeon, raid or battleground you're in");
            _showParty = config.Bind("Discord", "ShowParty", true, "Rich Presence shows that you're in a party or raid and its size");
            _rememberedAppId = config.Bind("Discord", "RememberedApplicationId", "",
                "Set by the game: the last application id a realm recommended");
            _rememberedWebsite = config.Bind("Discord", "RememberedWebsite", "", "Set by the game: the last website a realm recommended");
            _rememberedInvite = config.Bind("Discord", "RememberedInvite", "", "Set by the game: the last Discord invite a realm recommended");

            Application.quitting += Stop;
        }

        // ---- game thread ---------------------------------------------------

        public static void Tick()
        {
            // Per-player settings are bound only on clients, so on a server, or before Bind, this
            // returns at once and no thread ever starts.
            if (_enabled == null || Time.realtimeSinceStartup < _nextBuild) return;
            // Rebuilt every 2 s; how often anything reaches Discord is capped separately by
            // SendEvery on the background thread.
            _nextBuild = Time.realtimeSinceStartup + 2f;         // building is cheap, but not 60 times a second
            Remember();

            // Switched off, the wanted id becomes null, so the thread closes its pipe and idles
            // instead of ending.
            string id = Enabled ? ApplicationId(out _) : null;
            if (Enabled && id == null && !_loggedNoId)           // no application id at all: one line on the log
            {
                _loggedNoId = true;
                Plugin.Log.LogInfo("Discord Rich Presence is off: it needs a Discord application id " +
                                   "([Discord] ApplicationId, or one the realm recommends)");
            }   // quiet: nothing on the wire, the thread below sits idle
            // A failed build leaves the activity null. Sending null clears a presence already
            // shown; right after a connect, with nothing sent yet, it sends nothing.
            string activity = null;
            if (id != null)
                try { activity = Build().ToString(Formatting.None); }
                catch (Exception e) { activity = null; _lastError = "build: " + e.Message; }

            lock (Gate)
            {
                _wantAppId = id;
                _wantActivity = activity;
            }
            // _running is false again once a thread has ended, even by an exception, so a later
            // Tick starts a new one.
            if (id != null && !_running) Start();
        }

        /// <summary>Order of the recommendations above your own: your own id always wins.</summary>
        public static string ApplicationId(out string source)
        {
            string mine = (_appId?.Value ?? "").Trim();
            // Only a whole string of 15 to 25 digits counts. Anything else, including the
            // placeholder default, falls through to the next source.
            if (AppIdRule.IsMatch(mine)) { source = "config"; return mine; }

            string fromRealm = (_realmAppId?.Value ?? "").Trim();
            if (AppIdRule.IsMatch(fromRealm)) { source = "realm"; return fromRealm; }

            string remembered = (_rememberedAppId?.Value ?? "").Trim();
            if (AppIdRule.IsMatch(remembered)) { source = "realm (remembered)"; return remembered; }

            source = "none";
            return null;
        }

        /// <summary>Keep what a realm recommends, so the next run already sends the art and the
        /// buttons have something to open. Empty values don't clear remembered ones, a broken
        /// one is ignored, and a server stays out.</summary>
        private static void Remember()
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || _rememberedAppId == null) return;
            // The id is checked trimmed, the same way Keep stores it, so surrounding spaces never
            // block a valid id.
            Keep(_rememberedAppId, _realmAppId.Value, AppIdRule.IsMatch((_realmAppId.Value ?? "").Trim()));
            Keep(_rememberedWebsite, _realmWebsite.Value, SafeUrl(_realmWebsite.Value) != null);
            Keep(_rememberedInvite, _realmInvite.Value, SafeUrl(_realmInvite.Value) != null);
        }

        private static void Keep(ConfigEntry<string> into, string value, bool valid)
        {
            value = (value ?? "").Trim();
            // Writes only on a change, so an unchanged recommendation doesn't rewrite the config
            // entry every two seconds.
            if (valid && into.Value != value) into.Value = value;
        }

        /// <summary>An https address without characters a message or a Discord button can't
        /// carry; null otherwise.</summary>
        public static string SafeUrl(string url)
        {
            url = (url ?? "").Trim();
            if (url.Length < 9 || url.Length > 512) return null;
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
            foreach (char c in url)
                if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '"' || c == '<' || c == '>') return null;
            // StartsWith ignores case, and Uri reports the scheme in lower case, so an upper-case
            // scheme passes and is returned exactly as written.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || u.Scheme != "https" || u.Host.Length == 0) return null;
            return url;
        }

        /// <summary>
        /// The realm's current value wins; the remembered one is used only when the current one is
        /// empty or rejected.
        /// </summary>
        private static string Website => SafeUrl(_realmWebsite?.Value) ?? SafeUrl(_rememberedWebsite?.Value);
        private static string Invite => SafeUrl(_realmInvite?.Value) ?? SafeUrl(_rememberedInvite?.Value);

        /// <summary>The activity JSON, in the shape Discord documents for SET_ACTIVITY
        /// (https://discord.com/developers/docs/rich-presence/how-to).</summary>
        public static JObject Build()
        {
            // Streamer mode hides the zone whatever ShowZone says; camp and quest lines in State
            // depend on this flag too.
            bool zone = (_showZone == null || _showZone.Value) && !StreamerMode.On;
            bool party = _showParty == null || _showParty.Value;
            var a = new JObject();

            string realm = LobbyClient.JoinedRealmName ?? "";
            var assets = new JObject
            {
                ["large_image"] = LargeImage,
                ["large_text"] = realm.Length > 0 ? "Valheim MMO · " + realm : "Valheim MMO",
            };

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                a["details"] = ZNet.instance != null
                    ? (realm.Length > 0 ? "Entering " + realm : "Entering the realm")
                    : "In the main menu";
            }
            else
            {
                ProgressionData data = ProgressionData.Get(p);
                ClassDef c = ClassRegistry.Get(data.ClassId);
                string classLine = $"Level {data.Level}" + (c != null ? " " + c.Name : "");

                string zoneText = zone ? ZoneName(p) : null;
                // With a realm name, the details line carries class and realm, e.g. "Level 12
                // Warrior · MyRealm", and the zone moves to the state line.
                a["details"] = Clip(realm.Length > 0 ? classLine + " · " + realm
                    : zoneText != null ? classLine + " · " + zoneText : classLine);

                string state = State(p, zone, party, out bool stateIsZone);
                // Prefixes the zone unless State already answered with a place, e.g. "Plains ·
                // Sailing", so the zone isn't lost to the realm name.
                a["state"] = Clip(realm.Length > 0 && zoneText != null && !stateIsZone ? zoneText + " · " + state : state);

                if (c != null)
                {
                    // Must match the art key the application uploaded: a class id "Warrior" asks
                    // for "class_warrior".
                    assets["small_image"] = ClassImagePrefix + c.Id.ToLowerInvariant();
                    assets["small_text"] = $"{c.Name}, level {data.Level}";
                }
                if (party && PartyManager.InParty)
                    a["party"] = new JObject
                    {
                        ["id"] = PartyId(PartyManager.LeaderPeer),
                        ["size"] = new JArray(Math.Max(1, PartyManager.Members.Count), PartyManager.MaxSize),
                    };
            }
            // SessionStart is fixed once per process, so Discord's elapsed timer doesn't restart
            // with every update.
            a["timestamps"] = new JObject { ["start"] = SessionStart };
            a["assets"] = assets;

            // At most two buttons: the realm's website and its Discord.
            var buttons = new JArray();
            if (Website != null) buttons.Add(new JObject { ["label"] = "Play Valheim MMO", ["url"] = Website });
            // No second button when both point to the same address.
            if (Invite != null && Invite != Website)
                buttons.Add(new JObject { ["label"] = "Join the Discord", ["url"] = Invite });
            if (buttons.Count > 0) a["buttons"] = buttons;

            a["instance"] = false;   // not a matchmaking instance
            return a;
        }

        /// <summary>One short line about what the player is doing. `place` says it's about where,
        /// in which case the details line keeps the class line and leaves this one to the zone.</summary>
        private static string State(Player p, bool zone, bool party, out bool place)
        {
            Vector3 pos = p.transform.position;
            // A place only while one of the location checks below answers; everything after them
            // clears it.
            place = zone;
            if (zone)
            {
                // Checked from the most specific place to the most general: battleground, raid,
                // dungeon copy, basement, any interior.
                if (BgClient.InArena) return "Battleground: " + (BgClient.MapDef?.name ?? "arena");
                if (RaidDefs.Find(pos, out RaidDef rd, out _)) return "Raid: " + (rd.name ?? rd.id);
                foreach (VaultLayout l in RaidGeometry.Layouts)
                    for (int i = 0; i < l.copies; i++)
                        if (RaidDefs.Inside(l, i, pos, 2f))
                            return "In " + (l.name ?? "a dungeon") + " (dungeon)";
                if (Basements.IsBasement(pos)) return "In a basement";
                if (p.InInterior()) return "In a dungeon";
            }

            // Something happening to the player beats where they are.
            place = false;
            // From here the first match wins, so a dead or fighting player never shows as sailing
            // or crafting.
            if (p.IsDead() || DeathSystem.IsSpirit(p)) return "A spirit, finding their way back";
            if (LogoutGuard.InCombat(p, out _))
            {
                Character enemy = TargetTracker.Enemy(p);
                return enemy != null && !enemy.IsPlayer() ? "Fighting " + Localization.instance.Localize(enemy.m_name) : "In combat";
            }
            if (p.IsAttachedToShip() || p.GetControlledShip() != null) return "Sailing";
            if (p.InPlaceMode()) return "Building";
            if (InventoryGui.IsVisible() && p.GetCurrentCraftingStation() != null) return "Crafting";

            // Camp and quest lines can reveal where the player is, so they need the zone to be
            // shown.
            Camps.Camp camp = zone ? Camps.NearestCamp(pos, 60f) : null;
            if (camp != null) return "In " + camp.Name;

            // The first active quest in the database's order, not the most recent one.
            QuestDef quest = zone ? System.Linq.Enumerable.FirstOrDefault(QuestManager.Db.quests,
                q => QuestManager.StatusOf(p, q) == QuestStatus.Active) : null;
            if (quest != null) return "Quest: " + quest.title;

            if (party && PartyManager.InParty) return PartyManager.IsRaid ? "In a raid group" : "In a party";
            return "Exploring";
        }

        /// <summary>Which biome the player stands in, by name: the zone's own name when there's
        /// one, the biome itself otherwise ("Plains"). No biome, or far above the world: nothing.</summary>
        private static string ZoneName(Player p)
        {
            if (WorldGenerator.instance == null) return null;
            Vector3 pos = p.transform.position;
            // Above 3000 no biome is named.
            if (pos.y > 3000) return null;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false);
            string named = Zones.ForBiome(biome)?.Name;
            return named ?? (biome != Heightmap.Biome.None ? biome.ToString() : null);
        }

        /// <summary>A stable id for the party, hashed from its leader's peer id so the raw id
        /// never leaves the client.</summary>
        public static string PartyId(long leaderPeer)
        {
            // The prefix keeps this hash apart from any other hash of the same peer id. 12 bytes
            // become 24 lower-case hex characters once the dashes are removed.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes("vmmo-party|" + leaderPeer)), 0, 12)
                    .Replace("-", "").ToLowerInvariant();
        }

        // Discord clips fields itself but is picky about the shape: keep them short and simple,
        // and only say something when there is something to say.
        private static string Clip(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Strips rich-text tags such as colour markup; a string of tags only ends up empty and
            // gives null.
            s = RichText.Replace(s, "").Trim();
            if (s.Length == 0) return null;
            // "A" becomes "A ".
            if (s.Length < 2) s += " ";        // Discord rejects under 2 chars
            // Longer text is cut to its first 128 characters.
            return s.Length <= 128 ? s : s.Substring(0, 128);
        }

        // ---- the background thread -----------------------------------------

        /// <summary>The presence's state for diagnostics. `highlight`: an activity is waiting
        /// that hasn't been sent yet.</summary>
        public static object Status()
        {
            // Reports only whether an id exists, never the id itself.
            string id = ApplicationId(out string src);
            lock (Gate)
                return new
                {
                    enabled = Enabled,
                    source = src,
                    applicationId = id != null,
                    thread = _running,
                    connected = _connected,
                    ready = _ready,
                    pipe = _pipeName,
                    lastSent = _lastSent,
                    lastSentAt = _lastSentAt,
                    sends = _sends,
                    error = _lastError,
                    highlight = _wantActivity != null && _wantActivity != _lastSent,
                };
        }

        private static void Start()
        {
            // Also keeps Tick from starting a second thread in the meantime.
            _running = true;     // before the thread it spawns reads it, of course
            _thread = new Thread(Run) { IsBackground = true, Name = "ValheimMMO Discord presence" };
            _thread.Start();
        }

        /// <summary>
        /// The loop notices within about half a second and closes the pipe in its finally block.
        /// </summary>
        public static void Stop() => _running = false;   // the thread reads its orders by itself

        private static void Run()
        {
            IDiscordPipe pipe = null;
            float delay = 5f;   // wait after a failed connection attempt, doubling up to a minute
            DateTime nextAttempt = DateTime.MinValue, nextSend = DateTime.MinValue;
            var header = new byte[8];
            try
            {
                while (_running)
                {
                    string want, activity;
                    lock (Gate)
                    {
                        want = _wantAppId;
                        activity = _wantActivity;
                    }

                    // The handshake binds a connection to one application id, so a new id means
                    // closing and connecting again.
                    if (want == null || (pipe != null && want != _connectedAppId))
                    {
                        if (pipe != null) Close(ref pipe, null);
                        if (want == null) { Thread.Sleep(500); continue; }
                    }

                    if (pipe == null)
                    {
                        if (DateTime.UtcNow < nextAttempt) { Thread.Sleep(250); continue; }

                        pipe = Connect(want, out string why);
                        if (pipe == null)
                        {
                            // No Discord running is the usual reason: keep a quiet line on the
                            // status and try again, slowly backing off.
                            lock (Gate) _lastError = why;
                            nextAttempt = DateTime.UtcNow.AddSeconds(delay);
                            // Waits after failures run 5, 10, 20, 40, then 60 s at most.
                            delay = Math.Min(delay * 2, 60f);
                            continue;
                        }
                        // After a success, the backoff resets and the first activity may go out at
                        // once.
                        delay = 5f;
                        nextSend = DateTime.MinValue;
                    }

                    // Pump has already closed the pipe; reconnecting waits the current delay
                    // first.
                    if (!Pump(ref pipe, header)) { nextAttempt = DateTime.UtcNow.AddSeconds(delay); continue; }

                    string current;
                    lock (Gate) current = _lastSent;
                    // Nothing is sent before READY. _lastSent is reset on every connect and close,
                    // so a new connection always resends. At most one send every SendEvery
                    // seconds; changes in between collapse into the latest.
                    if (_ready && activity != current && DateTime.UtcNow >= nextSend)
                    {
                        // Close resets _lastSent, so the same activity is tried again over the
                        // next connection.
                        try { Send(pipe, activity); nextSend = DateTime.UtcNow.AddSeconds(SendEvery); }
                        catch (Exception e) { Close(ref pipe, "send: " + e.Message); nextAttempt = DateTime.UtcNow.AddSeconds(delay); continue; }
                    }
                    Thread.Sleep(250);
                }
            }
            catch (Exception e) { lock (Gate) _lastError = "presence thread: " + e.Message; }
            finally { if (pipe != null) Close(ref pipe, null); _running = false; }
        }

        private static IDiscordPipe Connect(string appId, out string error)
        {
            IDiscordPipe pipe = DiscordIpc.Open(out error);
            if (pipe == null) return null;
            try
            {
                // HANDSHAKE (opcode 0) carries the application id and the protocol version.
                pipe.Write(DiscordIpc.Frame(0,
                    JsonConvert.SerializeObject(new { v = 1, client_id = appId })));
            }
            catch (Exception e) { pipe.Dispose(); error = "handshake: " + e.Message; return null; }

            lock (Gate)
            {
                _pipeName = pipe.Name;
                _connected = true;
                _ready = false;
                _lastSent = null;       // nothing sent over this connection yet
                _connectedAppId = appId;
                _lastError = null;
            }
            return pipe;
        }

        /// <summary>Process everything waiting: the READY reply, pings, Discord's errors.
        /// False if the pipe is gone (Discord closed it); the pipe is closed then.
        /// </summary>
        private static bool Pump(ref IDiscordPipe pipe, byte[] header)
        {
            try
            {
                // Reads only once a whole 8-byte header has arrived, so an idle pipe never blocks
                // the loop.
                while (pipe.Available >= 8)
                {
                    ReadExactly(pipe, header, 8);
                    if (!DiscordIpc.ParseHeader(header, out int opcode, out int length)) { Close(ref pipe, "bad frame from Discord"); return false; }
                    // The length comes from the header; a bad header has already closed the pipe
                    // above.
                    var body = new byte[length];
                    ReadExactly(pipe, body, length);
                    string json = Encoding.UTF8.GetString(body);

                    switch (opcode)
                    {
                        case 3:   // PING, answered with PONG
                            // PONG echoes the ping's body.
                            pipe.Write(DiscordIpc.Frame(4, json));
                            break;
                        case 2:   // CLOSE
                            Close(ref pipe, "Discord closed the connection: " + Message(json));
                            return false;
                        case 1:   // FRAME
                            OnFrame(json);
                            break;
                    }
                }
                // A negative Available means the pipe has closed, as in ReadExactly.
                if (pipe.Available < 0) { Close(ref pipe, "Discord went away"); return false; }
                return true;
            }
            catch (Exception e) { Close(ref pipe, "read: " + e.Message); return false; }
        }

        private static void ReadExactly(IDiscordPipe pipe, byte[] buffer, int count)
        {
            int got = 0;
            // Reading a frame never blocks the thread for long: 5 s at most, polled every 10 ms.
            var giveUp = DateTime.UtcNow.AddSeconds(5);
            while (got < count)
            {
                int ready = pipe.Available;
                if (ready < 0) throw new IOException("connection closed");
                if (ready == 0)
                {
                    if (DateTime.UtcNow > giveUp) throw new IOException("frame cut short");
                    Thread.Sleep(10);
                    continue;
                }
                // Never asks for more than is available, so Read doesn't wait on the pipe.
                int n = pipe.Read(buffer, got, Math.Min(ready, count - got));
                if (n <= 0) throw new IOException("connection closed");
                got += n;
            }
        }

        private static void OnFrame(string json)
        {
            JObject msg;
            // An unparsable frame is ignored.
            try { msg = JObject.Parse(json); } catch (Exception) { return; }
            string evt = (string)msg["evt"];
            if (evt == "READY") lock (Gate) _ready = true;
            else if (evt == "ERROR") lock (Gate) _lastError = "Discord: " + Message(json);
        }

        private static string Message(string json)
        {
            try
            {
                JObject o = JObject.Parse(json);
                // Discord's message under data, then a top-level one, then the raw JSON.
                return (string)o["data"]?["message"] ?? (string)o["message"] ?? json;
            }
            catch (Exception) { return json.Length > 200 ? json.Substring(0, 200) : json; }
        }

        private static void Send(IDiscordPipe pipe, string activity)
        {
            var args = new JObject
            {
                ["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id,
                ["activity"] = activity == null ? null : JObject.Parse(activity),   // null clears it
            };
            var frame = new JObject
            {
                ["cmd"] = "SET_ACTIVITY",
                ["args"] = args,
                ["nonce"] = Guid.NewGuid().ToString("N"),
            };
            pipe.Write(DiscordIpc.Frame(1, frame.ToString(Formatting.None)));

            lock (Gate)
            {
                _lastSent = activity;      // only once it's on the wire: a failed write leaves it
                _lastSentAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();   // unchanged, so it's tried again
                _sends++;
            }
        }

        private static void Close(ref IDiscordPipe pipe, string why)
        {
            // Takes a null pipe, and errors from closing are ignored, so it is callable from any
            // failure path.
            try { pipe?.Dispose(); } catch (Exception) { }
            pipe = null;
            lock (Gate)
            {
                _connected = _ready = false;
                // Nothing counts as sent after a close, so the next connection sends the activity
                // again.
                _lastSent = null;
                _connectedAppId = null;
                if (why != null) _lastError = why;
            }
        }

        /// <summary>
        /// Digits only, 15 to 25 of them, over the whole string.
        /// </summary>
        private static readonly Regex AppIdRule = new Regex(@"^\d{15,25}$");
        private static readonly long SessionStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private static readonly Regex RichText = new Regex("<[^>]*>");
    }
}
