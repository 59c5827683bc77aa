using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using ValheimMMO.Core;
using ValheimMMO.UI;

namespace ValheimMMO.Social
{
    // The monthly donation goal on the menus: a line reading
    // "Server costs this month: $43 of $50", fetched from the published goal
    // file, so changing the goal is a file edit, not a mod update. No file or
    // no network: the line carries on unshown and nothing else is affected.
    public static class DonationGoal
    {
        public const string Url = "https://valheim.example/goal.json";

        // The amounts line, once arrived; null while there is nothing worth
        // showing (no file, bad file, nothing published, fetch failed), in
        // which case the menu extras carry on unshown.
        public static string Line { get; private set; }

        // The amounts with " this month" for the compact title-screen buttons:
        // "$43 of $50 this month". Null while there is nothing worth showing.
        public static string Short { get; private set; }

        // Bumped whenever the line changes, so menus built before it arrived
        // still show it.
        public static int Version { get; private set; }

        private const float RefetchAfter = 600f; // seconds; a menu can be open for hours
        private const float TimeoutSeconds = 10f; // the menu does not wait on this
        /// <summary>
        /// Starts 600 s in the past so the first Tick after launch fetches at once:
        /// realtimeSinceStartup - (-600) is already at least 600.
        /// </summary>
        private static float _fetchedAt = -600f;
        private static UnityWebRequest _request;

        public static void Tick()
        {
            // Off: the line is dropped and the menus are told. A request still outstanding is left
            // untouched and only finished on a Tick after the switch is on again.
            if (!FeatureSwitches.DonationGoal)
            {
                // Testing Line first keeps Set from being called on every tick while off.
                if (Line != null && _request == null) Set(null);
                return;
            }
            if (_request == null)
            {
                // Fetched only while the title screen, a player or a hosted server is up.
                if ((Time.realtimeSinceStartup - _fetchedAt) < RefetchAfter
                    || (FejdStartup.instance == null && Player.m_localPlayer == null && !(ZNet.instance != null && ZNet.instance.IsServer()))) return;
                _fetchedAt = Time.realtimeSinceStartup;
                _request = UnityWebRequest.Get(Url);
                // The timeout is in whole seconds; 10f casts to 10.
                _request.timeout = (int)TimeoutSeconds;
                _request.SendWebRequest();
                // The result is polled on later ticks, so Tick never blocks the frame.
                return;
            }
            if (!_request.isDone) return;
            // The field is cleared before parsing so that a parse exception still lets the next
            // fetch start; the local copy is kept for Dispose.
            UnityWebRequest r = _request;
            _request = null;
            try
            {
                // A failed request returns without calling Set, so the line already shown stays as
                // it was.
                if (r.result != UnityWebRequest.Result.Success) return;
                Set(Parse(r.downloadHandler.text));
            }
            catch (Exception e)
            {
                // JObject.Parse throws on malformed JSON and on JSON that is not an object. That
                // lands here and also leaves the line unchanged, logged only at debug level.
                Plugin.Log.LogDebug("Donation goal: " + e.Message);
            }
            finally
            {
                r.Dispose();
            }
        }

        // The menu line: the server's label (first 48 letters) with the raised
        // amounts, like "Server costs this month: $43 of $50"; the server
        // pre-formats the amounts. Null on anything it cannot make a line from.
        public static string Parse(string json)
        {
            // Null or empty text gives a null object, which falls through to the null return
            // below.
            JObject o = string.IsNullOrEmpty(json) ? null : JObject.Parse(json);
            // The amounts are used exactly as the file gives them, e.g. "$43" and "$50". A missing
            // key casts to null.
            string raised = (string)o?["raised_text"];
            string target = (string)o?["amount_text"];
            if (string.IsNullOrEmpty(raised) || string.IsNullOrEmpty(target)) return null;
            // A missing or JSON-null label falls back to the default. Trimming comes before the
            // 48-letter clip, so a 60-letter label keeps its first 48 letters after trimming.
            string label = ((string)o["label"] ?? "Server costs this month").Trim();
            if (label.Length > 48) label = label.Substring(0, 48);
            return label + ": " + raised + " of " + target;
        }

        internal static void Set(string line)
        {
            // Strings compare by value, so refetching an unchanged goal neither bumps Version nor
            // rebuilds the menus. Null to null also stops here.
            if (line == Line) return; // nothing changed
            Line = line;
            // The bare amounts, for the compact title-screen buttons:
            // "$43 of $50" off "Server costs this month: $43 of $50".
            int colon = line == null ? -1 : line.LastIndexOf(": ", StringComparison.Ordinal);
            // A line with no ": " is taken whole as the amounts.
            Amounts = line == null ? null : colon < 0 ? line : line.Substring(colon + 2);
            Short = Amounts == null ? null : Amounts + " this month";
            // Bumped only after Line, Amounts and Short all hold the new values.
            Version++;
            // Also called with null, so the menus hide the line.
            MenuExtras.ShowGoal();
        }

        public static string Amounts { get; private set; }
    }

    // The realm's switches: features switched off on this server answer with a
    // note. Bound through the server config; a switch not bound yet counts as on.
    public static class FeatureSwitches
    {
        /// <summary>
        /// An entry that Bind has not set yet reads as on, so every feature is on until Bind runs.
        /// </summary>
        static bool On(BepInEx.Configuration.ConfigEntry<bool> e)
        {
            return e == null || e.Value;
        }

        static BepInEx.Configuration.ConfigEntry<bool> _mail;
        static BepInEx.Configuration.ConfigEntry<bool> _auction;
        static BepInEx.Configuration.ConfigEntry<bool> _trade;
        static BepInEx.Configuration.ConfigEntry<bool> _friends;
        static BepInEx.Configuration.ConfigEntry<bool> _bank;
        static BepInEx.Configuration.ConfigEntry<bool> _bankBags;
        static BepInEx.Configuration.ConfigEntry<bool> _global;
        static BepInEx.Configuration.ConfigEntry<bool> _tradeChat;
        static BepInEx.Configuration.ConfigEntry<bool> _zone;
        static BepInEx.Configuration.ConfigEntry<bool> _whisper;
        static BepInEx.Configuration.ConfigEntry<bool> _lfg;
        static BepInEx.Configuration.ConfigEntry<bool> _who;
        static BepInEx.Configuration.ConfigEntry<bool> _inspect;
        static BepInEx.Configuration.ConfigEntry<bool> _links;
        static BepInEx.Configuration.ConfigEntry<bool> _deathFeed;
        static BepInEx.Configuration.ConfigEntry<bool> _discord;
        static BepInEx.Configuration.ConfigEntry<bool> _goal;
        static BepInEx.Configuration.ConfigEntry<bool> _guilds;
        static BepInEx.Configuration.ConfigEntry<bool> _halls;
        static BepInEx.Configuration.ConfigEntry<bool> _perks;
        static BepInEx.Configuration.ConfigEntry<bool> _partyTrips;
        static BepInEx.Configuration.ConfigEntry<bool> _trips;
        // The six bank bag socket prices, as typed in the config.
        static BepInEx.Configuration.ConfigEntry<string> _bankPrices;

        public static bool Mail { get { return On(_mail); } }
        public static bool Auction { get { return On(_auction); } }
        public static bool Trade { get { return On(_trade); } }
        public static bool Friends { get { return On(_friends); } }
        public static bool Bank { get { return On(_bank); } }

        // Bank bag sockets: bags the character buys and equips for more room.
        public static bool BankBags { get { return On(_bankBags); } }

        // What the six bank bag sockets cost, in order, as typed on the server:
        // six prices separated by commas, e.g. "2s, 10s, 50s, 2g, 6g, 15g" (a
        // bare number is gold).
        public static string BankSocketPrices { get { return _bankPrices?.Value ?? "2s, 10s, 50s, 2g, 6g, 15g"; } }
        public static bool GlobalChat { get { return On(_global); } }
        public static bool TradeChat { get { return On(_tradeChat); } }
        public static bool ZoneChat { get { return On(_zone); } }
        public static bool Whisper { get { return On(_whisper); } }
        public static bool Lfg { get { return On(_lfg); } }
        public static bool Who { get { return On(_who); } }
        public static bool Inspect { get { return On(_inspect); } }

        // Item links in chat: [Item] shown to everyone who reads the line.
        public static bool ItemLinks { get { return On(_links); } }

        // The realm's death feed: each death in chat and under the minimap.
        public static bool DeathFeed { get { return On(_deathFeed); } }

        // Linking a game character to a Discord account, and the Discord party
        // features that go with it.
        public static bool DiscordLink { get { return On(_discord); } }

        // The monthly donation goal on the menus. Off: the line never shows,
        // whatever the server's file says.
        public static bool DonationGoal { get { return On(_goal); } }

        // Player guilds: founding, invites, halls and colours. GuildHalls and
        // GuildPerks (guild colours) are the finer switches under it.
        public static bool Guilds { get { return On(_guilds); } }
        /// <summary>
        /// Reads only its own entry; Guilds being off does not turn this off here.
        /// </summary>
        public static bool GuildHalls { get { return On(_halls); } }
        public static bool GuildPerks { get { return On(_perks); } }

        // Taking the whole party along on a realm trip (a world event or a
        // camp). Off, every player is offered the trip alone.
        public static bool PartyTrips { get { return On(_partyTrips); } }

        // Portal trips from a player-built portal to a camp or town.
        public static bool CampTrips { get { return On(_trips); } }

        // The note a switched-off feature answers with.
        public static string Off(string what) { return what + " is switched off on this realm."; }

        /// <summary>
        /// Until this runs, every switch reads as on and the socket prices read as the default
        /// string.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            _mail = ServerConfig.Bind(config, "Mail", "Enabled", true, "The mailbox: sending, taking and returning mail. Off: mail already sent stays safe in the mailboxes (sales and refunds still arrive) and the mailbox is closed");
            _auction = ServerConfig.Bind(config, "Auction", "Enabled", true, "The auction house: listing, bidding, buying and searching. Off: running auctions wait until it is back on");
            _trade = ServerConfig.Bind(config, "Trade", "Enabled", true, "Player to player trading windows");
            _friends = ServerConfig.Bind(config, "Social", "FriendsEnabled", true, "The friends list and its online notices");
            _bank = ServerConfig.Bind(config, "Bank", "Enabled", true, "The bank: deposits, withdrawals and the bank vault. Off: what is stored stays safe until it is back on");
            _bankBags = ServerConfig.Bind(config, "Bank", "BagSlots", true, "Bank bags: 16 free base slots and six bag sockets the character buys, each taking a bag whose slots join the bank. Off: banks not yet migrated stay as rows, and new banks get rows. A bank already migrated keeps its bags");
            _bankPrices = ServerConfig.Bind(config, "Bank", "BagSlotPrices", "2s, 10s, 50s, 2g, 6g, 15g", "What each of the six bank bag sockets costs, in order, separated by commas (e.g. 2s, 10s, 50s, 2g, 6g, 15g; a bare number is gold). Six prices or the defaults are used");
            _global = ServerConfig.Bind(config, "Chat", "GlobalChannelEnabled", true, "The Global chat channel");
            _tradeChat = ServerConfig.Bind(config, "Chat", "TradeChannelEnabled", true, "The Trade chat channel");
            _zone = ServerConfig.Bind(config, "Chat", "ZoneChannelEnabled", true, "The Zone chat channel");
            _whisper = ServerConfig.Bind(config, "Chat", "WhisperEnabled", true, "Whispers (/w) to other players");
            _lfg = ServerConfig.Bind(config, "Chat", "LfgChannelEnabled", true, "The Looking For Group channel (/lfg)");
            _who = ServerConfig.Bind(config, "Social", "WhoEnabled", true, "The /who player list");
            _inspect = ServerConfig.Bind(config, "Social", "InspectEnabled", true, "Inspecting another player's gear (/inspect, right-click menu)");
            _links = ServerConfig.Bind(config, "Social", "ItemLinksEnabled", true, "Item links in chat ([Item] shown to everyone who reads the line)");
            _deathFeed = ServerConfig.Bind(config, "Social", "DeathFeedEnabled", true, "The realm's death feed: each death announced in chat and under the minimap");
            _discord = ServerConfig.Bind(config, "Discord", "LinkEnabled", true, "Linking a game character to a Discord account and the Discord party features");
            _goal = ServerConfig.Bind(config, "Support", "DonationGoalEnabled", true, "Show the monthly donation goal in the menus");
            _guilds = ServerConfig.Bind(config, "Guilds", "Enabled", true, "Guilds: creating, joining and running a guild. Off: existing guilds are kept and come back when it is on again");
            _halls = ServerConfig.Bind(config, "Guilds", "HallsEnabled", true, "Guild halls (the guild's own base)");
            _perks = ServerConfig.Bind(config, "Guilds", "ColoursEnabled", true, "Guild colours (a cosmetic guild perk)");
            _partyTrips = ServerConfig.Bind(config, "Party", "PartyTripsEnabled", true, "Taking the whole party along on a realm trip (a world event or camp on another realm). Off: every player is offered the trip alone");
            _trips = ServerConfig.Bind(config, "Territory", "CampTripsEnabled", true, "Portal trips from a player-built portal to a camp or town");
        }
    }
}
