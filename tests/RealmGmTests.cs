using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A realm with "Astrid" and a GM: the Admin API makes the GM character "Heimdall" for an account in
    /// the realm's admin list, and a third host program joins on that account with
    /// <c>-mmochar Heimdall</c>. The realm plans a small road network (Meadows only, 20 ms a frame).
    /// </summary>
    public sealed class GmRealm : RealmServer, IDisposable
    {
        public const string Account = "76561190000000011", Name = "Heimdall";
        public GameHost Gm { get; }

        public GmRealm() : base("[Roads]\n\nPlanBudgetMs = 20\nBiomes = Meadows\n")
        {
            string persistent = Path.Combine(Server.GameFolder, "persistent");
            Directory.CreateDirectory(persistent);
            File.WriteAllText(Path.Combine(persistent, "adminlist.txt"), Account + "\n");
            JObject made = Admin("gm_create", new { account = Account, name = Name, @class = "warrior" });
            Assert.True((bool)made["ok"], made.ToString());
            Gm = GameHost.Start("", null, "--steam-id", Account, "-mmojoin", "127.0.0.1:" + GamePort, "Carl", "-mmochar", Name);
            Assert.True(GameHost.Until(() => Gm.Poll("status")?["self"]?.Type == JTokenType.Object
                && TwoHosts.Names(Player).Contains(Name), 180_000), "Heimdall is not in the realm\n" + Gm.Log + "\n---- server\n" + Server.Log);
        }

        public new void Dispose()
        {
            Gm?.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// Staff tools on the realm (run notes: ui-admin-anticheat-automation.md): the GM panel, /gm tools,
    /// the GM's ward bypass and the road checks, each refused to a player who is no GM.
    /// </summary>
    public class RealmGmTests : IClassFixture<GmRealm>
    {
        private readonly GmRealm _realm;

        public RealmGmTests(GmRealm realm) => _realm = realm;

        private GameHost Gm => _realm.Gm;
        private GameHost Player => _realm.Player;

        [Fact]
        public void TheGmPanelOpensForTheGmAndF12ClosesIt()
        {
            Windows.Lines(Player, "/gm panel");
            Assert.True(Player.WaitForLog("Staff tools are for GM characters."), GameHost.LastSeen);
            Windows.Lines(Gm, "/gm panel");
            Windows.Text(Gm, "GmPanel", "GM PANEL");
            Gm.Type("key F12");
            JToken texts = null;
            Assert.True(GameHost.Until(() => (bool?)(texts = Gm.Send("ui_texts", new { root = Windows.Prefix + "GmPanel" }))["open"] != true), "GmPanel: " + texts);
        }

        [Fact]
        public void GmGotoTakesTheGmToThePlayerAndSummonRefusesAnAbsentOne()
        {
            Windows.Lines(Gm, "/gm summon Nobody");
            Assert.True(Gm.WaitForLog("Refused: No player named Nobody is in the world."), GameHost.LastSeen);
            Windows.Lines(Gm, "/gm goto " + RealmServer.Character);
            Assert.True(Gm.WaitForLog("Teleported to " + RealmServer.Character), GameHost.LastSeen);
            JToken audit = null;
            Assert.True(GameHost.Until(() => (audit = _realm.Admin("gm_audit", new { gm = GmRealm.Name })["result"]).ToString().Contains("tp_to")),
                "gm_audit: " + audit);
            JToken at = null, her = Player.Send("status")["self"]["pos"];
            Assert.True(GameHost.Until(() => Math.Abs((float)(at = Gm.Send("status")["self"]["pos"])[0] - (float)her[0]) < 5
                && Math.Abs((float)at[2] - (float)her[2]) < 5), $"Heimdall is at {at}, Astrid at {her}");
        }

        [Fact]
        public void TheServerLetsTheGmPastWardsAndNotThePlayer()
        {
            JToken gm = _realm.Server.Send("gmbypass_server", new { name = GmRealm.Name });
            Assert.True((bool)gm["inWorld"] && (bool)gm["admin"] && (bool)gm["forPeer"] && (bool)gm["forName"], gm.ToString());
            JToken player = _realm.Server.Send("gmbypass_server", new { name = RealmServer.Character });
            Assert.True((bool)player["inWorld"], player.ToString());
            Assert.False((bool)player["forPeer"] || (bool)player["forName"], player.ToString());
        }

        [Fact]
        public void RoadChecksReportTheRealmsRoadsToTheGmOnly()
        {
            Windows.Lines(Player, "/roads report");
            Assert.True(Player.WaitForLog("Road checks are for GM characters."), GameHost.LastSeen);
            JToken roads = null;
            Assert.True(GameHost.Until(() => (string)(roads = _realm.Server.Send("roads_state"))["planner"] == "done"), "roads_state: " + roads);
            Windows.Lines(Gm, "/roads report");
            // The server checks the network and answers with its size and the spots it flags.
            var report = new System.Text.RegularExpressions.Regex(@"\[GM\] ([1-9]\d*) roads, [\d.]+ km: \d+ flagged spot\(s\)");
            Assert.True(GameHost.Until(() => report.IsMatch(Gm.Log)), "no road report in the GM's log:\n" + Gm.Log);
        }
    }
}
