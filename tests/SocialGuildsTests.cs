using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A client-hosted world whose player is kept in the realm's character store (as the run notes
    /// registered it: the listen host's own player is not a peer) and founded a guild with a chat line.
    /// Guild achievements count new members at once (AchievementMemberHours = 0).
    /// </summary>
    public sealed class GuildWorld : IDisposable
    {
        public const string Guild = "Iron Wolves";

        public GameHost Game { get; } = GameHost.Start("[Guilds]\n\nAchievementMemberHours = 0\n").WaitForPlayer();

        /// <summary>What the founding chat line printed.</summary>
        public string[] Founded { get; }

        public GuildWorld()
        {
            try
            {
                // Retried while the character store is still loading.
                JToken stored = null;
                Assert.True(GameHost.Until(() => (stored = Game.Send("transfer_char", new { account = "acct-p", name = "Player" }))["error"].Type == JTokenType.Null
                    || Game.Send("transfer_char", new { exists = "Player" })["exists"].Value<bool>()), stored?.ToString());
                Founded = Windows.Lines(Game, "/gcreate " + Guild);
                Game.Send("camp_trip", new { op = "wallet", copper = 50000 });
            }
            catch
            {
                Game.Dispose();
                throw;
            }
        }

        public void Dispose() => Game.Dispose();
    }

    /// <summary>Guilds, chat, friends, bank and the Discord side (run notes: social-guilds-trade.md).</summary>
    public class SocialGuildsTests : IClassFixture<GuildWorld>
    {
        private readonly GuildWorld _world;
        private readonly GameHost _game;
        private static readonly Random Rng = new Random();

        public SocialGuildsTests(GuildWorld world)
        {
            _world = world;
            _game = world.Game;
        }

        /// <summary>A fresh character name (letters only).</summary>
        private static string NewName(string start)
        {
            lock (Rng) return start + new string(Enumerable.Range(0, 5).Select(_ => (char)('a' + Rng.Next(26))).ToArray());
        }

        /// <summary>An alt on the player's own account.</summary>
        private string Alt(string start)
        {
            string name = NewName(start);
            _game.Send("alt_character", new { of = "Player", name });
            return name;
        }

        /// <summary>A character on an account of its own.</summary>
        private string Other(string start, int level = 20)
        {
            string name = NewName(start);
            Assert.Equal(JTokenType.Null, _game.Send("transfer_char", new { account = "acct-" + name, name, level })["error"].Type);
            return name;
        }

        /// <summary>A character of another account that applied and was let into the guild.</summary>
        private string Joined(string start)
        {
            string name = Other(start);
            Guild("/grecruit Come along");
            Assert.True((bool)_game.Send("guild_apply", new { character = name, guild = GuildWorld.Guild, message = "hi" })["ok"]);
            Assert.Contains($"{name} has joined the guild", Guild("/gapprove " + name));
            return name;
        }

        /// <summary>A guild line: the guild service answers on the same frame.</summary>
        private string Guild(string command) => string.Join("\n", Windows.Lines(_game, command));

        /// <summary>A chat line whose answer comes back from the chat server on a later frame.</summary>
        private void Chat(string command, string expect)
        {
            // The chat server drops a player's operations closer than 0.2 s apart.
            _game.Send("chat_reset_limits");
            int from = _game.Log.Length;
            _game.Console(command);
            Assert.True(GameHost.Until(() => _game.Log.Substring(from).Contains(expect)), $"{command}: no \"{expect}\"\n{_game.Log.Substring(from)}");
        }

        private JToken Achievement(string title) =>
            _game.Send("gperk_state", new { guild = GuildWorld.Guild })["achs"].Single(a => (string)a["Title"] == title);

        // ---- guilds ----

        [Fact]
        public void GuildIsFoundedByAChatLineAndRefusesBadNames()
        {
            Assert.Contains($"You founded <{GuildWorld.Guild}>", string.Join("\n", _world.Founded));
            Assert.Contains("Usage: gcreate <name>", Guild("/gcreate"));
            Assert.Contains("You are already in", Guild("/gcreate Other Name"));
            // The name rule, for a character in no guild.
            Assert.Contains("Guild names are 3-24 letters", (string)_game.Send("guild_as", new { name = Other("Na"), op = "create", arg = "X" })["message"]);
        }

        [Fact]
        public void GuildMasterAddsAltsPromotesKicksAndHandsOverTheGuild()
        {
            string a = Alt("Bj"), b = Alt("Si");
            string added = Guild($"/galts {a}, {b}, Nobody");
            Assert.Contains("Added ", added);
            Assert.Contains(a, added);
            Assert.Contains(b, added);
            Assert.DoesNotContain("Nobody", added);
            Assert.Contains($"Player has promoted {a} to ", Guild("/gpromote " + a));
            Assert.Contains($"{b} already has the lowest rank", Guild("/gdemote " + b));
            Assert.Contains($"Removed {b} from the guild", Guild("/gkick " + b));
            Assert.Contains("Ghost is not in your guild", Guild("/gkick Ghost"));
            Assert.Contains("Nobody is not online", Guild("/ginvite Nobody"));
            Assert.Contains($"{a} is the new Guild Master", Guild("/gleader " + a));
            _game.Send("guild_as", new { name = a, op = "leader", arg = "Player" });
            Assert.Contains("Only the Guild Master", (string)_game.Send("guild_as", new { name = a, op = "rankadd", arg = "X" })["message"]);
        }

        [Fact]
        public void ApplicationIsListedAndApprovedIntoTheGuild()
        {
            Guild("/grecruit Healers welcome");
            string astrid = Other("As");
            JToken sent = _game.Send("guild_apply", new { character = astrid, guild = GuildWorld.Guild, message = "I can heal" });
            Assert.True((bool)sent["ok"], sent.ToString());
            Assert.Equal(JTokenType.Object, _game.Send("guild_recruiting_list")["guilds"].Single(g => (string)g["name"] == GuildWorld.Guild).Type);
            Assert.False((bool)_game.Send("guild_apply", new { character = astrid, guild = "No Such Guild", message = "x" })["ok"]);
            Assert.Contains($"{astrid} (Lv 20) \"I can heal\"", Guild("/gapps"));
            Assert.Contains($"{astrid} has joined the guild", Guild("/gapprove " + astrid));
            Assert.Contains("There is no waiting application from Ghost", Guild("/gapprove Ghost"));
        }

        [Fact]
        public void RanksAreAddedRenamedGivenRightsAndRemoved()
        {
            string name = NewName("Raider");
            Guild("/grank add " + name);
            string[] ranks = Windows.Lines(_game, "/grank list");
            string line = ranks.Single(r => r.Contains(": " + name + " ("));
            int number = int.Parse(line.Substring(line.IndexOf('>') + 1).Split(':')[0]);
            Guild($"/grank rename {number} {name} Elite");
            Guild($"/grank rights {number} Invite EditMotd Kick");
            Assert.Contains($"{number}: {name} Elite (Invite, Kick, EditMotd)", Guild("/grank list"));
            Assert.Contains("That rank doesn't exist", Guild("/grank remove 99"));
            Assert.Contains("Usage: grank list", Guild("/grank bogus"));
            Guild($"/grank remove {number}");
            Assert.DoesNotContain(name, Guild("/grank list"));
        }

        [Fact]
        public void GuildPointsCountQuestsAndDungeonsClearedByTwoAccounts()
        {
            int quests = (int)Achievement("5 guild quests")["Have"];
            _game.Send("gperk_quest", new { guild = GuildWorld.Guild });
            _game.Send("gperk_quest", new { guild = GuildWorld.Guild });
            Assert.True(GameHost.Until(() => (int)Achievement("5 guild quests")["Have"] == quests + 2), "quests not counted");

            string alt = Alt("Al");
            Guild("/galts " + alt);
            string other = Joined("Ot");
            _game.Send("gperk_tick");
            int clears = (int)Achievement("Dungeons together")["Have"];
            long points = (long)_game.Send("gperk_state", new { guild = GuildWorld.Guild })["points"];
            // Two characters of one account are not a group.
            _game.Send("gperk_dungeon", new { names = new[] { "Player", alt } });
            _game.Send("gperk_tick");
            Assert.Equal(clears, (int)Achievement("Dungeons together")["Have"]);
            _game.Send("gperk_dungeon", new { names = new[] { "Player", other } });
            _game.Send("gperk_tick");
            Assert.True(GameHost.Until(() => (int)Achievement("Dungeons together")["Have"] == clears + 1), "clear not counted");
            Assert.True(GameHost.Until(() => (long)_game.Send("gperk_state", new { guild = GuildWorld.Guild })["points"] == points + 15), "no 15 points");
        }

        [Fact]
        public void VaultTakesAndGivesItemsAndCopper()
        {
            _game.Send("gvault_need_steward", new { on = false });
            _game.Send("give", new { prefab = "Wood", count = 10 });
            _game.Send("gvault_open");
            try
            {
                Assert.Equal(10, (int)_game.Send("gvault_store", new { prefab = "Wood", count = 10 })["moved"]);
                Assert.Equal(4, (int)_game.Send("gvault_withdraw", new { prefab = "Wood", count = 4 })["moved"]);
                Assert.True(GameHost.Until(() => _game.Send("gvault_state", new { count = 5 })["VaultItems"].Any(i => (string)i["prefab"] == "Wood" && (int)i["stack"] == 6)), GameHost.LastSeen);
                Assert.Contains("'Flint' is not in the inventory", (string)_game.Request("gvault_store", new { prefab = "Flint" })["error"]);
                long vault = (long)_game.Send("gvault_state", new { count = 1 })["Gold"];
                JToken given = _game.Send("gvault_copper_in", new { amount = 1500 });
                Assert.True((bool)given["confirmed"]);
                Assert.Equal((long)given["before"] - 1500, (long)given["after"]);
                Assert.True(GameHost.Until(() => (long)_game.Send("gvault_state", new { count = 1 })["Gold"] == vault + 1500), "copper not in the vault");
            }
            finally
            {
                _game.Send("gvault_close");
            }
        }

        [Fact]
        public void HallTabShowsTheLastCheckWithItsMetRowsMet()
        {
            // A hearthstone with a fire pit beside it: the fire's row is met, the walls' missing.
            _game.Send("world_place", new { prefab = "MMO_GuildHearthstone" });
            _game.Send("world_place", new { prefab = "fire_pit", distance = 6 });
            Assert.True(GameHost.Until(() => Guild("/ghallcheck").Contains("OK</color> A hearth or fire inside: 1 / 1")), GameHost.LastSeen);
            _game.Send("open", new { panel = "guild" });
            try
            {
                Assert.True(GameHost.Until(() => (bool)_game.Request("ui_click", new { label = "Hall" })["ok"]), GameHost.LastSeen);
                string tab = Windows.Text(_game, "GuildPanel", "LAST REQUIREMENT CHECK");
                Assert.Contains("<color=#73d161>+ </color>A hearth or fire inside: 1 / 1", tab);
                Assert.Contains("<color=#e65242>- </color>Walls: 0 / ", tab);
            }
            finally
            {
                _game.Send("close");
            }
        }

        [Fact]
        public void CopperIsGivenToTheTreasury()
        {
            Assert.Contains("You gave 2s 50c to the guild treasury.", Guild("/ggive 2s 50c"));
            Assert.Contains("Usage: ggive <amount>", Guild("/ggive lots"));
        }

        [Fact]
        public void FriendlyFireIsBlockedOnlyBetweenGuildMates()
        {
            string mate = Joined("Ma");
            string stranger = Other("St");
            JToken same = _game.Send("gperk_ff", new { attacker = "Player", victim = mate });
            Assert.True((bool)same["sameGuild"]);
            Assert.True((bool)same["wouldBlock"]);
            Assert.False((bool)_game.Send("gperk_ff", new { attacker = "Player", victim = stranger })["wouldBlock"]);
            Assert.False((bool)_game.Send("gperk_ff", new { attacker = "", victim = mate })["wouldBlock"]);
        }

        [Fact]
        public void DiscordGuildActionsSetTheMotdAndRefuseUnknownCharacters()
        {
            string motd = "Set from Discord " + Rng.Next(1000);
            JToken set = _game.Send("guild_act", new { character = "Player", op = "motd", arg = motd });
            Assert.True((bool)set["ok"]);
            Assert.Equal("The message of the day is set.", (string)set["reason"]);
            JToken unknown = _game.Send("guild_act", new { character = "Nobody", op = "info" });
            Assert.False((bool)unknown["ok"]);
            Assert.Equal("That character does not live on this realm.", (string)unknown["reason"]);
            // Only the Guild Master may disband or rename the guild; a member of the lowest rank may not.
            Assert.True((bool)_game.Send("guild_act", new { character = "Player", op = "info" })["info"]["rights"]["disband"]);
            JToken rights = _game.Send("guild_act", new { character = Joined("Dr"), op = "info" })["info"]["rights"];
            Assert.False((bool)rights["disband"], rights.ToString());
            Assert.False((bool)rights["rename"], rights.ToString());
        }

        [Fact]
        public void CharacterStoreRefusesBadNamesAndASixthCharacterOnAnAccount()
        {
            string account = "acct-" + NewName("Lim");
            foreach (string bad in new[] { "Ab", "Bob1", "Two Words", "Abcdefghijklmnopq" })
                Assert.Equal("Names are 3-16 letters, no spaces or digits.", (string)_game.Send("transfer_char", new { account, name = bad })["error"]);
            for (int i = 0; i < 5; i++)
                Assert.Equal(JTokenType.Null, _game.Send("transfer_char", new { account, name = NewName("Five") })["error"].Type);
            Assert.StartsWith("You already have 5 characters on this server", (string)_game.Send("transfer_char", new { account, name = NewName("Six") })["error"]);
        }

        [Fact]
        public void GuildNamesAreThreeToTwentyFourLettersDigitsSpacesApostrophesOrDashes()
        {
            string Create(string guild) => (string)_game.Send("guild_as", new { name = Other("Gn"), op = "create", arg = guild })["message"];
            foreach (string bad in new[] { "Ab", new string('a', 25), "Wolves!" })
                Assert.Contains("Guild names are 3-24 letters", Create(bad));
            string good = "O'Hara-" + Rng.Next(100000, 999999) + new string('x', 10);
            Assert.Contains($"You founded <{good}>", Create(good));
        }

        [Fact]
        public void RollRefusesAMaximumOutsideTwoToAMillion()
        {
            Chat("/roll 1", "(2 to 1000000, 100 by default)");
            Chat("/roll 1000001", "(2 to 1000000, 100 by default)");
            // One roll every 2 seconds (of game time, longer on a busy machine): typed again until it goes through.
            int from = _game.Log.Length;
            Assert.True(GameHost.Until(() =>
            {
                _game.Console("/roll 2");
                return GameHost.Until(() => _game.Log.Substring(from).Contains(" (1-2)."), 2_500);
            }), _game.Log.Substring(from));
        }

        // ---- chat and social ----

        [Fact]
        public void ChatChannelsCarryLinesAndRefuseWhatCannotBeSent()
        {
            string text = "Hello realm " + Rng.Next(100000);
            Chat("/1 " + text, $"[Global] <link=\"vmmo-name:Player\">Player</link></color><color=#ffc59a>: {text}");
            Chat("/2 selling " + text, $"[Trade] <link=\"vmmo-name:Player\">Player</link></color><color=#7fe0c0>: selling {text}");
            Chat("/g guild " + text, $"guild {text}");
            Chat("/p party line", "You are not in a party");
            Chat("/w Bob hi", "No player named 'Bob' is playing.");
            Chat("/w Player hi", "You can't whisper to yourself.");
        }

        [Fact]
        public void ChannelsAreLeftAndJoinedAndPlayersIgnoredAndMuted()
        {
            Chat("/leave trade", "You left [Trade].");
            Chat("/join trade", "You joined [Trade]");
            string bob = NewName("Bob");
            Chat("/ignore " + bob, $"You now ignore {bob}");
            Chat("/ignore " + bob, $"You already ignore {bob}");
            Chat("/ignore Player", "can't ignore yourself");
            Chat("/unignore " + bob, $"You no longer ignore {bob}");
            Chat("/unignore Ghost", "You don't ignore Ghost");
            Chat($"/mute {bob} 10 spamming", $"{bob} is muted for 10 minute(s)");
            Chat("/mutes", $"{bob} (10 min)");
            Chat("/unmute Ghost", "Ghost was not muted");
        }

        [Fact]
        public void LfgLinePostsToTheLfgChannel()
        {
            string text = "LFG Burial Chambers, need healer " + Rng.Next(1000);
            Assert.Contains(Windows.Lines(_game, "/lfg " + text), l => l.Contains("[LFG] Player: " + text));
            Assert.Contains(Windows.Lines(_game, "/lfg"), l => l.Contains("[LFG] Usage: /lfg <text>"));
        }

        [Fact]
        public void FriendRequestIsSentToAStoredCharacterAndRefusedOtherwise()
        {
            string friend = Other("Fr");
            Assert.Contains($"Friend request sent to {friend}.", Guild($"/friend {friend} my healer"));
            Assert.Contains("There is no character named Nobody.", Guild("/friend Nobody"));
            Assert.Contains("You can't add yourself.", Guild("/friend Player"));
            Assert.Contains("Usage: friend <name> [note]", Guild("/friend"));
            JToken pending = _game.Send("friends_server", new { name = "Player" })["pending"];
            Assert.Contains(pending, r => (string)r["To"] == friend && (string)r["Note"] == "my healer");
        }

        [Fact]
        public void RollPicksANumberInRangeAndPlayedTellsTheTime()
        {
            int from = _game.Log.Length;
            Chat("/roll", "Player rolls ");
            string line = _game.Log.Substring(from).Split('\n').First(l => l.Contains("Player rolls "));
            int rolled = int.Parse(System.Text.RegularExpressions.Regex.Match(line, @"rolls (\d+) \(1-100\)").Groups[1].Value);
            Assert.InRange(rolled, 1, 100);
            Chat("/roll 20", "You rolled just now. Wait a moment.");
            Chat("/roll abc", "Usage: /roll [max] (2 to 1000000");
            int level = (int)_game.Send("status")["self"]["level"];
            Chat("/played", $"Time played on Player: 0 min (level {level}).");
        }

        [Fact]
        public void HighlightCarriesTheCharactersClassFromTheStore()
        {
            string text = "Sword of Dawn " + Rng.Next(1000);
            Assert.True((bool)_game.Send("highlight_add", new { kind = "item", name = "Player", text })["added"]);
            JToken item = _game.Send("highlight_list")["items"].Single(i => (string)i["Item"] == text);
            Assert.Equal("Player", (string)item["Name"]);
            Assert.Equal("Warrior", (string)item["Class"]);
        }

        [Fact]
        public void StreamerModeSwitchesOnAndOff()
        {
            Assert.True((bool)_game.Send("streamer", new { on = true })["on"]);
            Assert.False((bool)_game.Send("streamer", new { on = false })["on"]);
        }

        // ---- bank ----

        [Fact]
        public void BankKeepsItemsAndCopperAndRefusesMoreThanItHolds()
        {
            _game.Send("give", new { prefab = "Stone", count = 40 });
            _game.Send("bank_open");
            try
            {
                Assert.Equal(40, (int)_game.Send("bank_store", new { prefab = "Stone", count = 40 })["moved"]);
                Assert.True(GameHost.Until(() => _game.Send("bank_state", new { count = 3 })["confirmed"].Any(i => (string)i["prefab"] == "Stone" && (int)i["stack"] == 40)),
                    "stone not in the bank");
                Assert.Contains("'Flint' is not in the inventory", (string)_game.Request("bank_store", new { prefab = "Flint" })["error"]);
                long copper = (long)_game.Send("bank_state", new { count = 1 })["copper"];
                JToken deposit = _game.Send("bank_deposit", new { amount = 3000 });
                Assert.True((bool)deposit["Ok"]);
                Assert.Equal((long)deposit["GoldBefore"] - 3000, (long)deposit["GoldAfter"]);
                Assert.Contains(deposit["Mail"], m => ((string)m).Contains("30s</color> into the bank."));
                Assert.True(GameHost.Until(() => (long)_game.Send("bank_state", new { count = 1 })["copper"] == copper + 3000), "copper not in the bank");
                // The bank takes one request a moment: asked again until its answer is the refusal.
                JToken tooMuch = null;
                Assert.True(GameHost.Until(() => (tooMuch = _game.Send("bank_withdraw_money", new { amount = 99999999 }))["Mail"]
                    .Any(m => (string)m == "The bank doesn't have that much money.")), tooMuch?.ToString());
                Assert.False((bool)tooMuch["Ok"]);
            }
            finally
            {
                _game.Send("bank_close");
            }
        }

        // ---- Discord ----

        [Fact]
        public void PresenceNamesTheLevelClassAndZone()
        {
            Windows.Warrior12(_game);
            JToken payload = _game.Send("presence_preview")["payload"];
            Assert.Equal("Level 12 Warrior · Meadows", (string)payload["details"]);
            Assert.Equal("Warrior, level 12", (string)payload["assets"]["small_text"]);
            Assert.Equal(2, payload["buttons"].Count());
        }

        [Fact]
        public void DiscordLinkSettingsAreCheckedForTheStoredCharacter()
        {
            JToken findable = _game.Send("voice_check", new { @as = "Player", op = "set", arg = "findable=1" });
            Assert.Equal("Linked players can now find you with Find friends on Discord.", (string)findable["refusal"]);
            Assert.True((bool)findable["view"]["Findable"]);
            Assert.Equal("Unknown Discord setting 'bogus'.", (string)_game.Send("voice_check", new { @as = "Player", op = "set", arg = "bogus=1" })["refusal"]);
            Assert.Equal("Your character isn't stored on this realm.", (string)_game.Send("voice_check", new { @as = "Nobody", op = "state" })["refusal"]);
        }

        [Fact]
        public void ChatBridgeCarriesGlobalLinesBothWays()
        {
            _game.Send("chat_bridge", new { on = true });
            string text = "hello discord " + Rng.Next(100000);
            Chat("/1 " + text, ": " + text);
            JToken messages = _game.Send("chat_bridge")["since"]["messages"];
            Assert.Contains(messages, m => (string)m["Text"] == text && (string)m["Name"] == "Player" && (string)m["ClassName"] != null);
            string reply = "hi from discord " + Rng.Next(100000);
            _game.Send("chat_bridge", new { discordName = "Sam", discordText = reply });
            Assert.True(_game.WaitForLog($"[Discord]</color> <color=#ffc59a>Sam: {reply}"), _game.Log);
        }

        [Fact]
        public void AGuildBooksAnEventAtAnOpenCampAndTheRealmChecksItsCampTitleAndTime()
        {
            _game.Send("pe_server_set", new { enabled = true });
            string Log() => string.Join("\n", _game.Send("pe_state")["log"].Select(l => (string)l));
            void Book(string title, string camp, int startIn, string expect)
            {
                _game.Send("pe_book", new { kind = "Hunt", title, camp, startIn });
                Assert.True(GameHost.Until(() => Log().Contains(expect)), Log());
            }
            _game.Send("pe_ask");
            Assert.True(GameHost.Until(() => (bool)_game.Send("pe_state")["canBook"]), _game.Send("pe_state").ToString());
            Book("Elder run", "starter", 90, "Booked: Elder run. It is on the calendar.");
            JToken booked = null;
            Assert.True(GameHost.Until(() => (booked = _game.Send("pe_state")["events"].FirstOrDefault(e => (string)e["title"] == "Elder run")) != null), Log());
            Assert.Equal(GuildWorld.Guild, (string)booked["guild"]);
            Assert.Equal("starter", (string)booked["camp"]);
            Assert.Equal(1, (int)booked["interested"]);
            Assert.True((bool)booked["canCancel"]);
            Book("Swamp run", "nosuch", 90, "Pick a meeting camp the realm has opened.");
            Book("", "starter", 90, "Give the event a title of at least 3 characters.");
            Book("Quick run", "starter", 1, "An event must start at least 1 h from now.");
            _game.Send("pe_cancel", new { id = (int)booked["id"] });
            Assert.True(GameHost.Until(() => !_game.Send("pe_state")["events"].Any(e => (int)e["id"] == (int)booked["id"])), Log());
        }
    }
}
