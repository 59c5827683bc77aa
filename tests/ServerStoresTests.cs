using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Client perf, per-phase timings, per-world stores, the licence and realm-proof checks
    /// (run notes: server-stores-identity.md), on one client-hosted world.
    /// </summary>
    public class ServerStoresTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public ServerStoresTests(ClientWorld world) => _game = world.Game;

        private string Store(string name) => Path.Combine(_game.GameFolder, "BepInEx", "config", "ValheimMMO", name);

        [Fact]
        public void PerfSwitchesAreSetAndWrittenToTheSettingsFile()
        {
            JToken set = _game.Send("perf_set", new { TeleportPreload = true, SceneIdleSkip = true });
            Assert.True((bool)set["TeleportPreload"]);
            Assert.True((bool)set["SceneIdleSkip"]);
            string cfg = Path.Combine(_game.GameFolder, "BepInEx", "config", GameHost.ConfigName);
            Assert.True(GameHost.Until(() => File.ReadAllText(cfg).Contains("TeleportPreload = true") && File.ReadAllText(cfg).Contains("SceneIdleSkip = true")),
                File.ReadAllText(cfg));
            Assert.Contains("no perf switch NoSuchSwitch", (string)_game.Request("perf_set", new { NoSuchSwitch = true })["error"]);
            JToken fps = _game.Send("fps_uncap");
            Assert.Equal(-1, (int)fps["target"]);
            Assert.Equal(0, (int)fps["vsync"]);
        }

        [Fact]
        public void PerPhaseTimingsAndFootprintAreReported()
        {
            JToken perf = _game.Send("client_perf");
            JToken party = perf["counters"]["tick:PartyManager"];
            Assert.True((int)party["calls"] > 0);
            Assert.True((double)party["maxMs"] >= (double)party["avgMs"]);
            JToken footprint = _game.Send("footprint");
            Assert.True((int)footprint["patching"]["applied"] > 0);
            Assert.Equal(0, (int)footprint["patching"]["skipped"]);
        }

        [Fact]
        public void WorldIndexFillsItsSets()
        {
            JToken index = null;
            Assert.True(GameHost.Until(() => (double)(index = _game.Send("world_index"))["FillPercent"] == 100.0), "index: " + index);
            Assert.Contains(index["Sets"], s => (string)s["Name"] == "basementDoors" && (bool)s["Ready"]);
            Assert.Equal("prefab needed", (string)_game.Send("world_index_track", new { name = "beeches" })["error"]);
            Assert.Equal("beeches", (string)_game.Send("world_index_track", new { name = "beeches", prefab = "Beech1" })["Name"]);
            Assert.True(GameHost.Until(() => _game.Send("world_index")["Sets"].Any(s => (string)s["Name"] == "beeches" && (bool)s["Ready"])), "no beeches set");
        }

        [Fact]
        public void GuildIsKeptInThisWorldsGuildStore()
        {
            string name = "Wolves" + new Random().Next(1000, 9999);
            _game.Console("/gcreate " + name);
            Assert.True(GameHost.Until(() => File.Exists(Store("guilds_Dedicated.json")) && File.ReadAllText(Store("guilds_Dedicated.json")).Contains(name)),
                "no guild store");
            var store = (JContainer)JToken.Parse(File.ReadAllText(Store("guilds_Dedicated.json")));
            Assert.Contains(store.Descendants().OfType<JValue>(), v => (string)v == name);
            Assert.Contains(store.Descendants().OfType<JValue>(), v => (string)v == "Player");
            Assert.Contains("Usage: gcreate <name>", _game.Console("/gcreate"));
        }

        [Fact]
        public void LicenceChecksRefuseAMissingOrForeignDocument()
        {
            JToken status = _game.Send("license_status")["license"];
            Assert.False((bool)status["ok"]);
            Assert.Equal("no licence file", (string)status["problem"]);
            Assert.Equal("no licence file", (string)_game.Send("license_check")["problem"]);
            JToken foreign = _game.Send("license_check", new { license = "{\"realm\":\"x\"}" });
            Assert.False((bool)foreign["ok"]);
            Assert.Contains("licence (format)", (string)foreign["problem"]);
            JToken self = _game.Send("identity_selftest");
            Assert.Equal(0, (int)self["failed"]);
            Assert.True((int)self["passed"] > 0);
        }

        [Fact]
        public void RealmProofIsRefusedWithoutOrWithAnUnknownKey()
        {
            Assert.Equal("no proof", (string)_game.Send("identity_verify")["problem"]);
            JToken unknown = _game.Send("identity_verify", new { proof = new { keyId = "x" } });
            Assert.False((bool)unknown["ok"]);
            Assert.StartsWith("signed with an unknown key", (string)unknown["problem"]);
        }
    }

    /// <summary>Stores written to disk across a run and at its end, each on its own host.</summary>
    public class ServerStoresDiskTests
    {
        [Fact]
        public void LuckIsFlushedByAWorldSaveAndByAGracefulEnd()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(folder, "BepInEx", "config", "ValheimMMO", "legendaries_Dedicated.json");
            string wardrobes = Path.Combine(folder, "BepInEx", "config", "ValheimMMO", "wardrobes.json");
            try
            {
                using (GameHost game = GameHost.Start(gameFolder: folder))
                {
                    game.WaitForPlayer();
                    // A change is written at once or, within 30 s of the last write, held for the next save.
                    game.Send("legendary_luck", new { name = "Alpha", value = 3 });
                    game.Send("legendary_luck", new { name = "Beta", value = 7 });
                    game.Send("world_save");
                    Assert.True(GameHost.Until(() => File.Exists(file) && File.ReadAllText(file).Contains("Beta")), "Beta not written by the save");
                    game.Send("legendary_luck", new { name = "Gamma", value = 9 });
                    // The wardrobes are written at most every 5 s: a look added right after a write is held until the end.
                    game.Send("transmog_server", new { name = "Astrid", account = "acc-1", add = new[] { "HelmetBronze" } });
                    Assert.True(GameHost.Until(() => File.Exists(wardrobes) && File.ReadAllText(wardrobes).Contains("HelmetBronze")), "the wardrobes were not written");
                    game.Send("transmog_server", new { name = "Astrid", account = "acc-1", add = new[] { "ArmorIronChest" } });
                }
                Assert.Equal(new[] { "ArmorIronChest", "HelmetBronze" },
                    JObject.Parse(File.ReadAllText(wardrobes))["Characters"]["acc-1|astrid"].Select(l => (string)l));
                JObject luck = (JObject)JObject.Parse(File.ReadAllText(file))["Luck"];
                Assert.Equal(3.0, (double)luck["Alpha"]);
                Assert.Equal(7.0, (double)luck["Beta"]);
                Assert.Equal(9.0, (double)luck["Gamma"]);
                // Written atomically: the previous version beside it, no temporary file left.
                Assert.True(File.Exists(file + ".bak"));
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file), "*.tmp"));
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void AnAuctionStoreFromBeforeCopperSendsItsQueuedMailInCopper()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            string stores = Path.Combine(folder, "BepInEx", "config", "ValheimMMO");
            Directory.CreateDirectory(stores);
            try
            {
                // Saved before copper: a refund of 7 gold still queued in the outbox.
                File.WriteAllText(Path.Combine(stores, "auctions_Dedicated.json"),
                    "{\"NextId\": 1, \"Auctions\": [], \"Copper\": 0, \"NextOut\": 2, \"Outbox\": [" +
                    "{\"Once\": \"ahbox:Dedicated:1\", \"To\": \"Player\", \"Subject\": \"Old refund\", \"Body\": \"\", \"Gold\": 7, \"Items\": []}]}");
                using (GameHost game = GameHost.Start(gameFolder: folder))
                {
                    game.WaitForPlayer();
                    JToken mail = null;
                    Assert.True(GameHost.Until(() => (mail = (game.Send("mail_inbox", new { refresh = true })["state"]?["Mails"] as JArray)?
                        .FirstOrDefault(m => (string)m["Subject"] == "Old refund")) != null), game.Log);
                    Assert.Equal(70L, (long)mail["Gold"]);
                }
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void DataFilesBesideTheDllOverrideOnlyWhenNewerOrKept()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            string plugin = Path.Combine(folder, "plugin");
            Directory.CreateDirectory(plugin);
            try
            {
                // A copy of the plug-in built a day ago, with data files beside it.
                string dll = Path.Combine(plugin, "ValheimMMO.dll");
                File.Copy(Path.Combine(AppContext.BaseDirectory, "ValheimMMO.dll"), dll);
                File.SetLastWriteTimeUtc(dll, DateTime.UtcNow.AddDays(-1));
                string raids = Path.Combine(plugin, "raids.json"), quests = Path.Combine(plugin, "quests.json"), legendaries = Path.Combine(plugin, "legendaries.json");
                foreach (string file in new[] { raids, quests, legendaries })
                    File.WriteAllText(file, ValheimMMO.Core.DataFiles.BuiltIn(Path.GetFileName(file)));
                File.SetLastWriteTimeUtc(quests, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                File.SetLastWriteTimeUtc(legendaries, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                // A slip in a newer file: one item level that is no number, one level band without its maxDiff.
                JObject gates = JObject.Parse(ValheimMMO.Core.DataFiles.BuiltIn("progression.json"));
                gates["itemLevels"]["Club"] = "two";
                File.WriteAllText(Path.Combine(plugin, "progression.json"), gates.ToString());
                JObject leveling = JObject.Parse(ValheimMMO.Core.DataFiles.BuiltIn("leveling.json"));
                leveling["bands"] = JArray.Parse("[{\"name\": \"grey\", \"maxDiff\": -9, \"color\": \"#9d9d9d\"}, {\"name\": \"yellow\", \"color\": \"#f5e15a\"}]");
                File.WriteAllText(Path.Combine(plugin, "leveling.json"), leveling.ToString());
                using GameHost game = GameHost.Start("[Data]\n\nKeepOverrides = legendaries.json\n", folder, "--plugin", dll);
                Assert.True(game.WaitForLog($"Data: {raids} overrides the built-in raids.json: used (newer than the DLL)", 90_000), game.Log);
                Assert.True(game.WaitForLog($"Data: STALE OVERRIDE {quests} ignored: written 2001-01-01 00:00 UTC"), game.Log);
                Assert.True(game.WaitForLog($"Data: {legendaries} overrides the built-in legendaries.json: used (kept by [Data] KeepOverrides)"), game.Log);
                // The slip costs only its own entry: the rest of the gates load, and the level bands stay whole.
                Assert.True(game.WaitForLog("Progression gates: 11 materials, 1 item levels"), game.Log);
                Assert.Equal("yellow", (string)game.Send("lv_data")["curves"]["0"]);
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void DedicatedStartSetsACutOffStoreAsideAndLoadsItsBackup()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            string stores = Path.Combine(folder, "BepInEx", "config", "ValheimMMO");
            Directory.CreateDirectory(stores);
            try
            {
                File.WriteAllText(Path.Combine(stores, "mail_Dedicated.json"), "{\"Mails\": [");
                File.WriteAllText(Path.Combine(stores, "mail_Dedicated.json.bak"), "{\"NextId\": 1, \"Mails\": []}");
                File.WriteAllText(Path.Combine(stores, "auctions_Dedicated.json"), "");
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", GameHost.ConfigName), "[Logging]\n\nVerbose = true\n");
                string bin = AppContext.BaseDirectory;
                var start = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, WorkingDirectory = folder,
                };
                foreach (string a in new[] { Path.Combine(bin, "Host.dll"), "--plugin", Path.Combine(bin, "ValheimMMO.dll"),
                                             "--game-folder", folder, "-nographics", "-batchmode", "--frames", "600" })
                    start.ArgumentList.Add(a);
                string log;
                using (Process p = Process.Start(start))
                {
                    var errors = p.StandardError.ReadToEndAsync();
                    p.StandardInput.Close();
                    log = p.StandardOutput.ReadToEnd() + errors.Result;
                    Assert.True(p.WaitForExit(120_000), "the server did not end");
                    // The scan runs as the plug-in wakes, before the licence stops the server.
                    Assert.Equal(78, p.ExitCode);
                }
                Assert.Contains("Store check: 2 stores", log);
                Assert.Contains("mail_Dedicated.json is unreadable (the file ends in the middle", log);
                Assert.Contains("the store will load mail_Dedicated.json.bak", log);
                Assert.Contains("auctions_Dedicated.json is unreadable (the file is empty) and has no good backup", log);
                Assert.Single(Directory.GetFiles(stores, "mail_Dedicated.json.corrupt-*"));
                Assert.Single(Directory.GetFiles(stores, "auctions_Dedicated.json.corrupt-*"));
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }
    }
}
