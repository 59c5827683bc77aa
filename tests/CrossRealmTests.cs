using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs between two realms through the realm hub (run notes: server-stores-identity.md, party-loot-dungeons-raids.md,
    /// social-guilds-trade.md, quests-events-pvp-sailing.md): Astrid plays on realm a (Asgard), Bjorn on realm b (Vanaheim).
    /// </summary>
    public class CrossRealmTests : IClassFixture<TwoRealms>
    {
        private readonly TwoRealms _r;
        private GameHost Astrid => _r.Astrid;
        private GameHost Bjorn => _r.Bjorn;

        public CrossRealmTests(TwoRealms realms) => _r = realms;

        private static bool Until(Func<bool> check) => GameHost.Until(check, 120_000);

        /// <summary>A bridge answer, or null while the game is busy (a scene loading answers "timeout").</summary>
        private static JToken Ask(GameHost host, string cmd, object args = null) =>
            host.Request(cmd, args) is JObject r && (bool)r["ok"] ? r["result"] : null;

        private static string[] XParty(GameHost host) =>
            (((Ask(host, "visit_client")?["xparty"] as JObject)?["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();

        private static string[] Players(GameHost host) =>
            ((Ask(host, "status")?["players"] as JArray) ?? new JArray()).Select(p => (string)p["name"]).ToArray();

        /// <summary>Astrid (a) invites Bjorn@b to her party and Bjorn joins it from the invitation's dialog.</summary>
        private void PartyAcrossRealms()
        {
            var both = new[] { "Astrid", "Bjorn" };
            // After a trip Bjorn's client hears of the party again within seconds; Astrid's holds it throughout.
            if (!XParty(Astrid).SequenceEqual(both))
            {
                // The invitation carries realm a's name, which realm a asks of the hub once it is first needed (its id until then).
                Assert.True(Until(() => (string)Ask(_r.A, "visit_state")?["realmName"] == TwoRealms.NameA), GameHost.LastSeen);
                Astrid.Console("/invite Bjorn@b");
                Assert.True(Until(() => Bjorn.Request("ui_click", new { label = "Join party" }) is JObject c && (bool)c["ok"]), "no invitation reached Bjorn\n" + _r.Logs);
            }
            Assert.True(Until(() => XParty(Astrid).SequenceEqual(both) && XParty(Bjorn).SequenceEqual(both)),
                "the party: " + Ask(Astrid, "visit_client")?["xparty"] + " / " + Ask(Bjorn, "visit_client")?["xparty"] + "\n" + _r.Logs);
        }

        [Fact]
        public void AClientJoiningARealmLogsThatTheRealmProvedItsIdentity()
        {
            Assert.True(Until(() => (string)Ask(Astrid, "identity_status")?["gameResult"] == "ok"), Ask(Astrid, "identity_status") + "\n" + Astrid.Log);
            // The program's output is read a moment after the bridge's answer.
            Assert.True(Astrid.WaitForLog($"Realm identity: 127.0.0.1:{_r.PortA} proved it is realm 'a' (key 'tests-realm')"), Astrid.Log);
            Assert.True(Astrid.WaitForLog($"Realm identity: the game server proved it is realm 'a' at 127.0.0.1:{_r.PortA} (key 'tests-realm')"), Astrid.Log);
        }

        [Fact]
        public void APlayerInvitedFromTheOtherRealmJoinsTheParty()
        {
            PartyAcrossRealms();
            Assert.True(Bjorn.WaitForLog("[Realm] You joined Astrid's party. They play on Asgard."), Bjorn.Log);
        }

        [Fact]
        public void PartyChatReachesTheMemberOnTheOtherRealm()
        {
            PartyAcrossRealms();
            Astrid.Console("/p hello Bjorn, from Asgard");
            Assert.True(Until(() => Bjorn.Log.Contains("[Party] Astrid (Asgard)</color>") && Bjorn.Log.Contains(": hello Bjorn, from Asgard</color>")), _r.Logs);
        }

        [Fact]
        public void AVisitTakesAPlayerToTheOtherRealmAndBack()
        {
            PartyAcrossRealms();
            try
            {
                Bjorn.Console("/xtravel");
                Assert.True(GameHost.Until(() => Players(Bjorn).Contains("Astrid") && Players(Astrid).Contains("Bjorn"), 300_000),
                    "Bjorn did not arrive on Asgard: " + Ask(Bjorn, "visit_client") + "\n" + _r.Logs);
                // The realm's visit status reaches the client a moment after the arrival.
                Assert.True(Until(() => (bool?)Ask(Bjorn, "visit_client")?["visiting"] == true), Ask(Bjorn, "visit_client")?.ToString());
            }
            finally
            {
                // Home from wherever the trip left him.
                GameHost.Until(() => Ask(Bjorn, "status")?["self"]?.Type == JTokenType.Object, 300_000);
                Bjorn.Request("console", new { command = "/gohome" });
                Assert.True(GameHost.Until(() => Players(Bjorn) is { Length: > 0 } p && !p.Contains("Astrid") && (bool?)Ask(Bjorn, "visit_client")?["visiting"] == false, 300_000),
                    "Bjorn did not come home: " + Ask(Bjorn, "visit_client") + "\n" + _r.Logs);
            }
            Assert.True(Until(() => !Players(Astrid).Contains("Bjorn")), string.Join(", ", Players(Astrid)));
        }

        /// <summary>The serials of the legendaries a realm's ledger binds to a character.</summary>
        private static string[] LegendariesOf(GameHost realm, string owner) =>
            ((Ask(realm, "legendary_state")?["drops"] as JArray) ?? new JArray()).Where(d => (string)d["Owner"] == owner).Select(d => (string)d["Serial"]).ToArray();

        [Fact]
        public void ALegendaryBjornOwnsIsNoLongerHisOnAsgardOnceHeWentHome()
        {
            // Bjorn finds one at home and takes it, which binds it to him on b; the item itself stays home.
            // After another test's trip Bjorn may still be entering the world.
            Assert.True(Until(() => Ask(Bjorn, "legendary_kill", new { force = true, id = "skarnbrand" }) != null), Bjorn.Log);
            string serial = null;
            Assert.True(Until(() => { Bjorn.Send("loot_take"); return (serial = LegendariesOf(_r.B, "Bjorn").FirstOrDefault()) != null; }), Ask(_r.B, "legendary_state") + "\n" + _r.Logs);
            Bjorn.Send("legendary_remove");
            PartyAcrossRealms();
            // Another test's trip may have just brought him home, which holds the next one back a while.
            _r.B.Send("visit_budget", new { name = "Bjorn", reset = true });
            try
            {
                Bjorn.Console("/xtravel");
                Assert.True(GameHost.Until(() => LegendariesOf(_r.A, "Bjorn").Contains(serial), 300_000), Ask(_r.A, "legendary_state") + "\n" + _r.Logs);
            }
            finally
            {
                GameHost.Until(() => Ask(Bjorn, "status")?["self"]?.Type == JTokenType.Object, 300_000);
                Bjorn.Request("console", new { command = "/gohome" });
                Assert.True(GameHost.Until(() => Players(Bjorn) is { Length: > 0 } p && !p.Contains("Astrid") && (bool?)Ask(Bjorn, "visit_client")?["visiting"] == false, 300_000),
                    "Bjorn did not come home: " + Ask(Bjorn, "visit_client") + "\n" + _r.Logs);
            }
            // Asgard forgets it when his visit ends; b still binds it to him.
            Assert.True(Until(() => !LegendariesOf(_r.A, "Bjorn").Contains(serial)), Ask(_r.A, "legendary_state") + "\n" + Ask(_r.A, "visit_state"));
            Assert.Contains(serial, LegendariesOf(_r.B, "Bjorn"));
        }

        [Fact]
        public void AWhisperAndAMailCrossBetweenRealms()
        {
            Astrid.Console("/w Bjorn@b hello from Asgard");
            Assert.True(Until(() => Bjorn.Log.Contains("Astrid@Asgard</link></color><color=#ff80ff> whispers: hello from Asgard")), _r.Logs);
            // Postage is paid from Astrid's purse.
            Astrid.Console("mmo_gold 5000");
            JToken sent = null;
            Assert.True(Until(() => (sent = Astrid.Send("mail_send", new { to = "Bjorn@b", subject = "across", body = "a letter from Asgard" }))["answer"].Type == JTokenType.Null), sent + "\n" + _r.Logs);
            JToken mail = null;
            Assert.True(Until(() => (mail = (Ask(Bjorn, "mail_inbox", new { refresh = true })?["state"]?["Mails"] as JArray)?.FirstOrDefault(m => (string)m["Subject"] == "across")) != null),
                Ask(Bjorn, "mail_inbox") + "\n" + _r.Logs);
            Assert.Equal("Astrid@Asgard", (string)mail["From"]);
            Assert.Equal("a letter from Asgard", (string)mail["Body"]);
        }

        [Fact]
        public void WhoListsThePlayerOfTheOtherRealm()
        {
            // The realms publish who is online at the hub every 15 s and read the others' every 10 s.
            Assert.True(Until(() =>
            {
                int mark = Astrid.Log.Length;
                Astrid.Console("/who");
                return GameHost.Until(() => Astrid.Log.IndexOf("[Who] Bjorn  1 Runeguard  Meadows  @Vanaheim", mark, StringComparison.Ordinal) >= 0, 5_000);
            }), Astrid.Log);
            Assert.Contains("(Asgard 1, Vanaheim 1)", Astrid.Log);
        }

        [Fact]
        public void ASharedAuctionListingMadeOnAIsBoughtOnB()
        {
            string tag = (string)Astrid.Send("trade_item", new { op = "make", rarity = "Rare", tier = 1 })["tag"];
            Astrid.Console("mmo_gold 5000");
            JToken listed = null;
            // The house opens once the realm's first status call has its answer.
            Assert.True(Until(() => (listed = Astrid.Send("ah_list", new { item = "tag:" + tag, startBid = 500, buyout = 1700, hours = 24 }))["answer"].Type == JTokenType.Null),
                listed + "\n" + Astrid.Send("ah_state"));
            JToken seen = null;
            Assert.True(Until(() =>
            {
                Bjorn.Send("ah_search", new { text = "" });
                seen = ((Ask(Bjorn, "ah_state")?["results"] as JObject)?["Results"] as JArray)?.FirstOrDefault(a => (long)a["Buyout"] == 1700);
                return seen != null;
            }), Bjorn.Send("ah_state") + "\n" + _r.Logs);
            Assert.Equal("Asgard", (string)seen["SellerRealm"]);
            Bjorn.Console("mmo_gold 5000");
            JToken bought = Bjorn.Send("ah_buyout", new { id = (long)seen["Id"] });
            Assert.True(bought["answer"].Type == JTokenType.Null, bought.ToString());
            Assert.True(Until(() => Bjorn.Send("ah_state")["log"].ToString().Contains("You bought ")), Bjorn.Send("ah_state").ToString());
            // The item reaches Bjorn's mailbox on b, the price (less the cut, with the deposit) Astrid's on a.
            Assert.True(Until(() => (Ask(Bjorn, "mail_inbox", new { refresh = true })?["state"]?["Mails"] as JArray)?.Any(m => ((string)m["Subject"]).StartsWith("Auction won")) == true),
                Ask(Bjorn, "mail_inbox") + "\n" + _r.Logs);
            JToken sold = null;
            Assert.True(Until(() => (sold = (Ask(Astrid, "mail_inbox", new { refresh = true })?["state"]?["Mails"] as JArray)?.FirstOrDefault(m => ((string)m["Subject"]).StartsWith("Auction successful"))) != null),
                Ask(Astrid, "mail_inbox") + "\n" + _r.Logs);
            Assert.Equal(1700 - 85 + (long)listed["deposit"], (long)sold["Gold"]);
            Assert.Contains("Sold to Bjorn of Vanaheim", (string)sold["Body"]);
        }

        [Fact]
        public void AWorldEventStartedOnARunsOnB()
        {
            // The next draw on a picks b to run it, and a's admin has the Meadows' next event start now.
            Assert.True(Until(() => (bool?)Ask(_r.A, "wev_sync", new { testHost = "b" })?["maySchedule"] == true), Ask(_r.A, "wev_sync") + "\n" + _r.A.Log);
            _r.A.Send("worldevent_schedule", new { zone = "Meadows", seconds = 0 });
            Assert.True(Until(() => Ask(_r.B, "wev_sync")?["log"].ToString().Contains("running here for the realm group (drawn on a)") == true), Ask(_r.B, "wev_sync") + "\n" + _r.Logs);
            _r.A.Send("wev_sync", new { testHost = "" });
            Assert.Contains("drawn here, runs on b", Ask(_r.A, "wev_sync")["log"].ToString());
            Assert.True(Until(() => Ask(_r.B, "wev_sync")?["anchor"] is JArray { Count: > 0 }), Ask(_r.B, "wev_sync").ToString());
        }

        [Fact]
        public void ANameTakenOnAIsRefusedOnB()
        {
            Assert.True(Bjorn.Request("char_create", new { name = "Astrid", @class = "warrior" }) is JObject { } c && (bool)c["ok"], _r.Logs);
            string message = "";
            Assert.True(Until(() => (message = (string)Ask(Bjorn, "chars")?["message"] ?? "") == "That name is taken on another realm."), message + "\n" + _r.Logs);
            Assert.False((bool)_r.B.Send("transfer_char", new { exists = "Astrid" })["exists"]);
        }

        [Fact]
        public void ACharacterIsTransferredToTheOtherRealm()
        {
            const string account = "76561190000000042";
            Assert.True(_r.A.Send("transfer_char", new { account, name = "Ragna" })["error"].Type == JTokenType.Null);
            JToken reply = null;
            // Each realm reports its characters to the hub; a moves to b, which holds fewer.
            Assert.True(Until(() =>
            {
                _r.A.Send("transfer_hub", new { statsNow = true });
                _r.B.Send("transfer_hub", new { statsNow = true });
                string ticket = (string)_r.A.Send("transfer_lobby", new { op = "transfer_start", account, name = "Ragna", target = "b", confirm = "Ragna" })["ticket"];
                GameHost.Until(() => (bool)_r.A.Send("transfer_lobby_result", new { ticket })["done"], 30_000);
                reply = JObject.Parse((string)_r.A.Send("transfer_lobby_result", new { ticket })["reply"] ?? "{}");
                return (bool?)reply["ok"] == true;
            }), reply + "\n" + _r.Logs);
            Assert.True(Until(() => (bool)_r.B.Send("transfer_char", new { exists = "Ragna" })["exists"] && !(bool)_r.A.Send("transfer_char", new { exists = "Ragna" })["exists"]),
                _r.A.Send("transfer_state") + "\n" + _r.Logs);
            Assert.Equal(account, (string)_r.B.Send("transfer_char", new { exists = "Ragna" })["account"]);
        }

        [Fact]
        public void ARegisteredPlayerWhoHasNotAcceptedTheCurrentTermsIsKeptFromTheWorld()
        {
            // Carl's account is registered on the website; he makes a character at the realm's picker and picks it.
            using GameHost carl = _r.Player("carl", _r.PortA, "Carl", null, "--steam-id", TwoRealms.RegisteredAccount);
            Assert.True(GameHost.Until(() => (bool?)Ask(carl, "chars")?["listReceived"] == true, 240_000), carl.Log);
            carl.Send("char_create", new { name = "Cnut", @class = "warrior" });
            Assert.True(Until(() => Ask(carl, "chars")?["list"]?.ToString().Contains("Cnut") == true), carl.Send("chars") + "\n" + _r.A.Log);
            carl.Send("char_select", new { name = "Cnut" });
            string message = "";
            Assert.True(Until(() => (message = (string)Ask(carl, "chars")?["message"] ?? "") == "Please accept the updated terms and privacy notice in the main menu first."),
                message + "\n" + carl.Log + "\n---- a\n" + _r.A.Log);
            Assert.NotEqual(JTokenType.Object, Ask(carl, "status")?["self"]?.Type);
        }

        [Fact]
        public void AnInstanceServerHostsADungeonRunOfAPlayerOfTheRealm()
        {
            using GameHost c = _r.Realm(TwoRealms.RealmC, _r.PortC, _r.A.GameFolder, "[Instances]\n\nEnabled = true\nRole = instance\n");
            // Astrid may enter the Sunken Vault (levels 19-27, behind The Elder): level 20, in a save the realm takes, and The Elder's key.
            Astrid.Console("mmo_setlevel 20");
            _r.A.Send("char_trust", new { name = "Astrid" });
            Astrid.Send("char_save");
            _r.A.Send("pg_grant", new { name = "Astrid", key = "defeated_gdking" });
            // Her client hears of her cross-realm party again a moment after she is home, which the party's tests read.
            string[] party = XParty(Astrid);
            Assert.True(Until(() => (int)_r.A.Send("transfer_char", new { exists = "Astrid" })["level"] >= 19
                && _r.A.Send("instance_state")["route"]["pool"].Any(i => (string)i["Realm"] == "c" && (bool)i["usable"])), _r.A.Send("instance_state") + "\n" + c.Log);
            try
            {
                JToken door = _r.A.Send("instance_door", new { name = "Astrid", dungeon = "sunken_vault" });
                Assert.Equal("Opening a copy of Sunken Vault...", (string)door["why"]);
                Assert.True(GameHost.Until(() => Astrid.Log.Contains("[Realm] Entering Sunken Vault...") && Players(c).Contains("Astrid"), 300_000),
                    Ask(Astrid, "visit_client") + "\n" + Astrid.Log + "\n---- c\n" + c.Log);
                Assert.Contains("\"content\": \"sunken_vault\"", c.Send("instance_state")["runs"].ToString());
            }
            finally
            {
                GameHost.Until(() => Ask(Astrid, "status")?["self"]?.Type == JTokenType.Object, 300_000);
                Astrid.Request("console", new { command = "/gohome" });
                Assert.True(GameHost.Until(() => Players(_r.A).Contains("Astrid") && (bool?)Ask(Astrid, "visit_client")?["visiting"] == false, 300_000),
                    "Astrid did not come home: " + Ask(Astrid, "visit_client") + "\n" + _r.Logs);
                Assert.True(Until(() => XParty(Astrid).SequenceEqual(party)), "the party: " + Ask(Astrid, "visit_client")?["xparty"]);
            }
        }
    }
}
