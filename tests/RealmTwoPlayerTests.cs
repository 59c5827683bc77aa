using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs between two players of a dedicated realm: a runeguard's party buff reaching the other
    /// player, level sync (mentoring) between two party members, and one player's ward guarding against the other. Astrid (warrior, level 1) leads;
    /// Bjorn (runeguard) is raised to level 30 with the dev console, in a save the realm trusts.
    /// </summary>
    public class RealmTwoPlayerTests : IClassFixture<RealmTwoPlayers>
    {
        private readonly RealmTwoPlayers _two;
        private GameHost Astrid => _two.Astrid;
        private GameHost Bjorn => _two.Bjorn;
        private string Logs => Astrid.Log + "\n---- Bjorn\n" + Bjorn.Log + "\n---- server\n" + _two.Realm.Server.Log;

        public RealmTwoPlayerTests(RealmTwoPlayers two) => _two = two;

        private static string[] PartyOf(GameHost host) =>
            ((host.Send("status")["party"]?["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();

        /// <summary>Astrid and Bjorn in one party (Astrid invites, Bjorn accepts), Bjorn a level 30 runeguard.</summary>
        private void PartyOfTwo()
        {
            var both = new[] { "Astrid", "Bjorn" };
            if (!PartyOf(Astrid).SequenceEqual(both) || !PartyOf(Bjorn).SequenceEqual(both))
            {
                int mark = Bjorn.Log.Length;
                // The realm names a player's peer after the chosen character, and the player list follows within seconds.
                string invite = "";
                Assert.True(GameHost.Until(() => (invite = Astrid.Console("/invite Bjorn")).Contains("Invited Bjorn"), 60_000), invite + "\n" + Logs);
                Assert.True(GameHost.Until(() => Bjorn.Log.IndexOf("[Party] Astrid invited you to a party.", mark, StringComparison.Ordinal) >= 0, 60_000), Bjorn.Log);
                Bjorn.Console("/accept");
                Assert.True(GameHost.Until(() => PartyOf(Astrid).SequenceEqual(both) && PartyOf(Bjorn).SequenceEqual(both), 60_000), Logs);
            }
            if ((int)Bjorn.Send("levelsync_state")["level"] < 30)
            {
                Bjorn.Console("devcommands");
                Assert.Contains("Level set to 30", Bjorn.Console("mmo_setlevel 30"));
            }
            // The realm syncs by the level of Bjorn's stored character: it trusts his next save.
            if ((int)((JArray)_two.Realm.Server.Send("char_records")).First(r => (string)r["Name"] == RealmTwoPlayers.Second)["Level"] < 30)
            {
                _two.Realm.Server.Send("char_trust", new { name = RealmTwoPlayers.Second });
                Bjorn.Send("char_save");
                Assert.True(GameHost.Until(() => (int)((JArray)_two.Realm.Server.Send("char_records")).First(r => (string)r["Name"] == RealmTwoPlayers.Second)["Level"] == 30, 60_000), Logs);
            }
        }

        [Fact]
        public void AWardingRuneCastByOnePlayerReachesTheOther()
        {
            PartyOfTwo();
            if ((int)Bjorn.Send("train", new { ability = "Warding Rune" })["rank"] == 0)
            {
                Bjorn.Console("mmo_gold 5000");
                JToken trained = Bjorn.Send("train", new { ability = "Warding Rune" });
                Assert.True((int)trained["rank"] > 0, trained.ToString());
            }
            // The server passes a buff on only between players who stand near each other: Bjorn goes to Astrid, and casts again
            // (its cooldown is 5 s) until the server has his new position.
            JToken cast = null;
            Assert.True(GameHost.Until(() =>
            {
                JToken at = Astrid.Send("status")["self"]["pos"];
                Bjorn.Send("teleport", new { x = (float)at[0] + 2f, z = (float)at[2] });
                cast = Bjorn.Send("use", new { ability = "Warding Rune" });
                return GameHost.Until(() => ((string)Astrid.Send("shared_buffs")["LastReceived"]) == "Warding Rune from Bjorn", 8_000);
            }, 90_000), cast + "\n" + Bjorn.Send("shared_buffs") + "\n" + Logs);
        }

        [Fact]
        public void MentoringSyncsTheHigherMemberDownToTheOthersLevel()
        {
            PartyOfTwo();
            _two.Realm.Server.Send("mentor_config", new { set = new { Enabled = true } });
            JToken state = null;
            Assert.True(GameHost.Until(() =>
            {
                Bjorn.Send("mentor_request", new { op = "on", arg = "Astrid" });
                System.Threading.Thread.Sleep(1000);
                state = Bjorn.Send("levelsync_state");
                return (bool)state["synced"];
            }, 90_000), state + "\n" + Bjorn.Send("mentor_client") + "\n" + Logs);
            Assert.Equal("mentor", (string)state["target"]["Kind"]);
            Assert.Equal(30, (int)state["level"]);
            Assert.True((int)state["combatLevel"] < 30, state.ToString());
        }

        [Fact]
        public void AMapPingReachesThePartyMember()
        {
            PartyOfTwo();
            int got = (int)Bjorn.Send("gperk_state")["pingsGot"];
            Assert.True((bool)Astrid.Send("map_ping", new { x = 33, z = 44 })["sent"]);
            JToken state = null;
            Assert.True(GameHost.Until(() => (int)(state = Bjorn.Send("gperk_state"))["pingsGot"] > got), "gperk_state: " + state + "\n" + Logs);
            Assert.Contains(state["pings"], p => (string)p["name"] == "Astrid" && (float)p["x"] == 33f && (float)p["z"] == 44f);
        }

        /// <summary>Astrid's ward, switched on, on ground clear of camps and sites: she builds it with the hammer and switches it
        /// on as E does (once: a later test finds it standing). Astrid stands at it.</summary>
        private float[] AstridsWard()
        {
            float[] site = ClearSpot();
            JToken Ward(GameHost host) => host.Send("zdos_near", new { x = site[0], z = site[1], r = 10 }).FirstOrDefault(o => (string)o["prefab"] == "guard_stone");
            Astrid.Send("give", new { prefab = "Hammer" });
            Astrid.Send("equip", new { prefab = "Hammer" });
            if (Ward(_two.Realm.Server) == null)
            {
                Astrid.Send("give", new { prefab = "Wood", count = 10 });
                Astrid.Send("give", new { prefab = "Stone", count = 6 });
                Astrid.Send("give", new { prefab = "Resin", count = 4 });
                Place(Astrid, "guard_stone", site[0], site[1]);
            }
            else Astrid.Send("teleport", new { x = site[0], z = site[1] });
            string ward = null;
            Assert.True(GameHost.Until(() => (ward = (string)Ward(Astrid)?["zdo"]) != null), GameHost.LastSeen);
            bool On(GameHost host) => host.Poll("world_object", new { zdo = ward })?["enabled"]?.Value<bool>() == true;
            Assert.True(GameHost.Until(() =>
            {
                if (!On(Astrid)) { Astrid.Send("world_interact", new { zdo = ward }); GameHost.Until(() => On(Astrid), 5_000); }
                return On(_two.Realm.Server);
            }, 90_000), "the server's ward: " + GameHost.LastSeen + "\n" + Logs);
            return site;
        }

        [Fact]
        public void APieceBuiltInAnotherPlayersWardIsTakenDownAndTheBuilderToldWhy()
        {
            float[] site = AstridsWard();

            // Bjorn, who has no rights in her ward, puts a workbench down inside it: the realm takes it down and tells him why.
            Bjorn.Send("give", new { prefab = "Hammer" });
            Bjorn.Send("give", new { prefab = "Wood", count = 10 });
            Bjorn.Send("equip", new { prefab = "Hammer" });
            Place(Bjorn, "piece_workbench", site[0] + 4, site[1] + 4);
            Assert.True(GameHost.Until(() => Bjorn.Send("messages").Any(m => (string)m == "Astrid's ward doesn't let you build here.")), GameHost.LastSeen + "\n" + Logs);
            Assert.Contains("Territory: took down piece_workbench(Clone) by Bjorn: Astrid's ward doesn't let you build here.", _two.Realm.Server.Log);
            JToken near = null;
            Assert.True(GameHost.Until(() => !(near = _two.Realm.Server.Send("zdos_near", new { x = site[0], z = site[1], r = 20 }))
                .Any(o => (string)o["prefab"] == "piece_workbench")), "the server's pieces there: " + near);
        }

        [Fact]
        public void AHoeEditInAnotherPlayersWardIsJudgedAndItsGroundPutBack()
        {
            float[] site = AstridsWard();
            GameHost server = _two.Realm.Server;
            JToken status = server.Send("ward_terrain_status");
            long stored = (long)status["terrain_stored"], merged = (long)status["guard"]["merged"];

            // Astrid raises ground in her own ward with the hoe: the zone's terrain compiler keeps it and the ward's journal
            // stores it.
            Astrid.Send("terrain_op", new { piece = "raise_v2", x = site[0] - 5, z = site[1] - 5 });
            Assert.True(GameHost.Until(() => (long)(status = server.Send("ward_terrain_scan"))["terrain_stored"] > stored),
                "ward_terrain_scan: " + status + "\n" + Logs);

            // Bjorn, who has no rights there, digs a path inside it once his game has the zone's compiler: the server judges
            // his copy and puts the protected ground back.
            Bjorn.Send("teleport", new { x = site[0] + 5, z = site[1] + 5 });
            Assert.True(GameHost.Until(() => Bjorn.Send("zdos_near", new { x = site[0], z = site[1], r = 64 })
                .Any(o => (string)o["prefab"] == "_TerrainCompiler")), GameHost.LastSeen);
            long judged = (long)status["guard"]["judged"];
            Bjorn.Send("terrain_op", new { piece = "path_v2", x = site[0] + 5, z = site[1] + 5 });
            Assert.True(GameHost.Until(() => (long)(status = server.Send("ward_terrain_status"))["guard"]["judged"] > judged
                && (long)status["guard"]["merged"] > merged), "ward_terrain_status: " + status + "\n" + Logs);
            Assert.True(GameHost.Until(() => server.Log.Contains("Ward terrain: put back protected ground from Bjorn at ")), server.Log);

            // The bridge's forge digs into the compiler there as a peer's copy would: it changes its cells and the guard
            // judges the copy.
            JToken forged = server.Send("ward_terrain_forge", new { x = site[0] + 5, z = site[1] + 5 });
            Assert.True((int)forged["touched"] > 0 && (long)forged["guard"]["judged"] > (long)status["guard"]["judged"], forged.ToString());
        }

        /// <summary>A spot 130-210 m from the start camp whose ground, 8 m around, lies in no camp or site area.</summary>
        private float[] ClearSpot()
        {
            JToken camp = Astrid.Send("nobuild", new { x = 0, z = 0 })["camps"].Single(c => (string)c["id"] == "starter");
            foreach (float r in new[] { 130f, 170f, 210f })
                for (int i = 0; i < 12; i++)
                {
                    float x = (float)camp["x"] + r * (float)Math.Cos(i * Math.PI / 6), z = (float)camp["z"] + r * (float)Math.Sin(i * Math.PI / 6);
                    if (new[] { (0f, 0f), (8f, 8f), (-8f, -8f) }.All(d => Astrid.Send("nobuild", new { x = x + d.Item1, z = z + d.Item2 })["area"].Type == JTokenType.Null))
                        return new[] { x, z };
                }
            throw new InvalidOperationException("no spot clear of no-build areas near the start camp");
        }

        /// <summary>The player stands at the spot and places the piece with the hammer, as the attack button does (at the ghost).</summary>
        private static void Place(GameHost player, string prefab, float x, float z)
        {
            player.Send("teleport", new { x, z });
            Assert.True(GameHost.Until(() => player.Send("status")["self"]["pos"] is JToken p
                && Math.Abs((float)p[0] - x) < 1.5 && Math.Abs((float)p[2] - z) < 1.5), GameHost.LastSeen);
            player.Send("piece_select", new { prefab });
            Assert.True(GameHost.Until(() => player.Send("nobuild")["ghost"] is JArray g
                && Math.Abs((float)g[0] - x) < 3 && Math.Abs((float)g[1] - z) < 3), GameHost.LastSeen);
            Assert.True(GameHost.Until(() => (bool)player.Send("nobuild_place")["ok"]), prefab + " was not placed: " + GameHost.LastSeen + "\n" + player.Log);
        }
    }
}
