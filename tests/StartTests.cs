using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plug-in started through the host program, as the README's start commands do it.
    /// </summary>
    public class StartTests
    {
        private const string ConfigName = "com.dalromex.valheimmmo.cfg";

        /// <summary>Runs the host program beside this test's build output (the plug-in's dll is copied there).</summary>
        private static (int code, string output) RunHost(string input, params string[] args)
        {
            string bin = AppContext.BaseDirectory;
            string game = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            // The load line and the other Info lines are logged only with verbose logging.
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", ConfigName), "[Logging]\n\nVerbose = true\n");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = game,
            };
            start.ArgumentList.Add(Path.Combine(bin, "Host.dll"));
            start.ArgumentList.Add("--plugin");
            start.ArgumentList.Add(Path.Combine(bin, "ValheimMMO.dll"));
            start.ArgumentList.Add("--game-folder");
            start.ArgumentList.Add(game);
            foreach (string a in args) start.ArgumentList.Add(a);
            using (Process p = Process.Start(start))
            {
                var stderr = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(240_000), "the host program did not end");
                try { Directory.Delete(game, true); } catch (IOException) { }
                return (p.ExitCode, output + stderr.Result);
            }
        }

        /// <summary>Lines the log marks as errors, and exceptions logged at any level.</summary>
        private static string[] Errors(string output) =>
            output.Split('\n').Where(l => l.StartsWith("[Error") || l.StartsWith("[Fatal") || l.Contains("Exception")).ToArray();

        [Fact]
        public void ClientStartsRunsFramesAndAnswersItsHelpCommand()
        {
            var (code, output) = RunHost("mmohelp\n", "--frames", "300");
            Assert.Contains("ValheimMMO 0.39.9 loaded", output);
            Assert.Contains("Realm: /who", output);
            Assert.Contains("Ended after 300 frames", output);
            Assert.Empty(Errors(output));
            Assert.Equal(0, code);
        }

        [Fact]
        public void ConsoleShowsTheLocalPlayersLevelAndStatSheet()
        {
            var (code, output) = RunHost("mmo_info\nmmo_stats\n", "--frames", "120");
            // A new character: level 1 with no class, whose sheet starts from the classless base of 5.
            Assert.Contains("Level 1, XP 0/250, class ''", output);
            Assert.Contains("Strength: 5", output);
            Assert.Contains("SpellHit: 0", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void GlobalChatLineGoesThroughTheServerAndShowsInTheChat()
        {
            var (code, output) = RunHost("/global hello realm\n", "--frames", "120");
            // Sent as a routed RPC to the world's server (this process) and broadcast back to the sender.
            Assert.Contains("[Global] <link=\"vmmo-name:Player\">Player</link></color><color=#ffc59a>: hello realm", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void DedicatedServerWithoutLicenceRefusesToRun()
        {
            var (code, output) = RunHost("", "-nographics", "-batchmode", "--frames", "3600");
            Assert.Contains("THIS SERVER IS NOT LICENSED", output);
            Assert.Equal(78, code);
        }
    }
}
