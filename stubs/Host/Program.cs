// The host program: stands in for the game's executable with BepInEx (loads the plug-in, creates the
// game's objects in their usual order, runs frames, and takes console lines from standard input;
// a line "key I" or "key LeftAlt+C" presses keys for one frame, "key CapsLock 2" holds it for two seconds).
// Usage: Host [-nographics] [-batchmode] [--game-folder DIR] [--plugin PATH] [--world NAME] [--frames N]
//             [--port N] [--steam-id N] [--menu] [--character NAME] [-mmojoin ADDRESS CHARACTER [PASSWORD]] [-mmochar NAME[:CLASS]]
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Program
    {
        private const float FrameTime = 1f / 60f;
        /// <summary>Frames run after the end of standard input before the program ends.</summary>
        private const int FramesAfterInput = 10;

        private static ManualLogSource _log;
        /// <summary>A scene the game asked to load (SceneManager.LoadScene); loaded after the frame.</summary>
        private static string _pendingScene;

        public static int Main(string[] args)
        {
            Options options;
            try
            {
                options = Options.Parse(args);
            }
            catch (System.ArgumentException e)
            {
                System.Console.Error.WriteLine(e.Message);
                System.Console.Error.WriteLine("Usage: Host [-nographics] [-batchmode] [--game-folder DIR] [--plugin PATH] [--world NAME] [--frames N]"
                    + " [--port N] [--steam-id N] [--menu] [--character NAME] [-mmojoin ADDRESS CHARACTER [PASSWORD]] [-mmochar NAME[:CLASS]]");
                return 2;
            }

            // Before anything else: the graphics device and the folders derive from these.
            HostLoop.NoGraphics = options.NoGraphics;
            HostLoop.GameFolder = Path.GetFullPath(options.GameFolder);
            Directory.CreateDirectory(HostLoop.GameFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            _log = Logger.CreateLogSource("Host");
            // The engine's log joins BepInEx's (listeners, LogOutput.log); the engine prints it itself.
            ManualLogSource unityLog = Logger.CreateLogSource("Unity Log");
            ConsoleLogListener.SkippedSources.Add(unityLog.SourceName);
            Application.logMessageReceived += (text, stack, type) => unityLog.Log(UnityLevel(type), text);
            bool dedicated = options.NoGraphics && options.BatchMode;
            // The Steam id of this process: the account the servers it joins know it by (a SteamID64, 7656119...).
            Steamworks.SteamUser.HostSteamID = options.SteamId ?? (76561197960265728UL + (ulong)new System.Random().Next(1, 2_000_000_000));
            ZNet.m_hostPort = options.Port;
            bool menu = options.MainMenu && !dedicated;
            _log.LogMessage($"Game folder {HostLoop.GameFolder}; {(dedicated ? "dedicated server" : menu ? "client at the main menu" : "client hosting its own world")}"
                + $"; Steam id {Steamworks.SteamUser.HostSteamID}" + (options.Port > 0 ? $"; players join on port {options.Port}" : ""));
            UnityEngine.SceneManagement.SceneManager.HostLoadScene = name => _pendingScene = name;

            if (!File.Exists(options.PluginPath))
            {
                _log.LogFatal($"Plug-in not found: {options.PluginPath} (build it first, or give --plugin PATH)");
                return 1;
            }

            // As the game: Steam starts with it (its SteamManager runs Steam's callbacks each frame).
            Object.DontDestroyOnLoad(new GameObject("SteamManager").AddComponent<SteamManager>().gameObject);

            // As BepInEx: load Jotunn (a plug-in itself) and the plug-in, Awake each.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            LoadPlugins(typeof(Jotunn.Main).Assembly, manager);
            Assembly plugin = LoadAssembly(options.PluginPath);
            if (plugin == null) return 1;
            if (LoadPlugins(plugin, manager) == 0)
            {
                _log.LogFatal("No plug-in class ([BepInPlugin], BaseUnityPlugin) in " + options.PluginPath);
                return 1;
            }
            // The plug-ins' Start runs in the first frame, before the world loads.
            RunFrame();

            // As the game: its input, then its objects in their usual order (or its main menu first).
            if (!HostLoop.QuitRequested)
            {
                if (!dedicated) ZInput.Initialize();
                if (menu) CreateMainMenu(options.Character);
                else CreateGame(dedicated, options.WorldName, false);
            }

            int frames = RunFrames(options.Frames);
            Shutdown();
            _log.LogMessage($"Ended after {frames} frames, exit code {HostLoop.ExitCode}");
            System.Console.Out.Flush();
            // As the game's process does, end even while threads the plug-in started still run.
            System.Environment.Exit(HostLoop.ExitCode);
            return HostLoop.ExitCode;
        }

        // ---- BepInEx's part -------------------------------------------------------------

        private static LogLevel UnityLevel(LogType type)
        {
            switch (type)
            {
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception: return LogLevel.Error;
                case LogType.Warning: return LogLevel.Warning;
                default: return LogLevel.Info;
            }
        }

        private static Assembly LoadAssembly(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // The plug-in's own dependencies (beyond those of the host) are beside it, as in a plug-in folder.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string candidate = Path.Combine(folder, name.Name + ".dll");
                return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
            };
            try
            {
                return Assembly.LoadFrom(Path.GetFullPath(path));
            }
            catch (System.Exception e)
            {
                _log.LogFatal($"Could not load {path}: {e.Message}");
                return null;
            }
        }

        /// <summary>Registers and creates every plug-in class of the assembly; returns how many were created.</summary>
        private static int LoadPlugins(Assembly assembly, GameObject manager)
        {
            System.Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                foreach (System.Exception le in e.LoaderExceptions.Where(x => x != null).Take(10)) _log.LogError(le.Message);
                types = e.Types.Where(t => t != null).ToArray();
            }
            int created = 0;
            foreach (System.Type type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                string missing = type.GetCustomAttributes<BepInDependency>()
                    .Select(d => d.DependencyGUID).FirstOrDefault(guid => !Chainloader.PluginInfos.ContainsKey(guid));
                if (missing != null)
                {
                    _log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it needs {missing}, which is not loaded");
                    continue;
                }
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = Path.GetFullPath(assembly.Location) };
                _log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                try
                {
                    // The component's constructor takes its Info, Config and Logger; Awake runs here.
                    if (manager.AddComponent(type) != null) created++;
                }
                catch (System.Exception e)
                {
                    _log.LogError($"Error loading [{metadata.Name}]: {e}");
                }
            }
            return created;
        }

        // ---- the game's part ------------------------------------------------------------

        /// <summary>The start scene: the main menu with this game folder's characters (NAME made with the new-character panel if missing).</summary>
        private static void CreateMainMenu(string character)
        {
            FejdStartup menu = null;
            SceneObject("FejdStartup", () => menu = Scene.MainMenu());
            // As Jotunn does on each scene with the game's GUI: the plug-in's GUI layers (its main-menu windows).
            GUIManager.CreateCustomGUI();
            if (menu == null || string.IsNullOrEmpty(character)) return;
            if (menu.m_profiles.Exists(p => string.Equals(p.GetName(), character, System.StringComparison.OrdinalIgnoreCase))) return;
            menu.OnCharacterNew();
            menu.m_csNewCharacterName.text = character;
            menu.OnNewCharacterDone();
            _log.LogMessage("New character " + character);
        }

        /// <summary>A scene the game asked for: "main", the game scene as a client of the server FejdStartup joins;
        /// "start", the main menu (a client whose connection failed or ended). The other scene goes.</summary>
        private static void LoadPendingScene()
        {
            string scene = _pendingScene;
            _pendingScene = null;
            if (scene != "main" && scene != "start") return;
            HostLoop.UnloadScene();
            if (scene == "main") CreateGame(false, "", true);
            else CreateMainMenu(null);
        }

        private static void CreateGame(bool dedicated, string worldName, bool client)
        {
            Create<ObjectDB>("ObjectDB");
            Create<ZNetScene>("ZNetScene");
            Create<DungeonDB>("DungeonDB");
            // Jotunn: the vanilla prefabs exist; the plug-in's content goes in.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterInObjectDB();
            PieceManager.Instance.RegisterPieces();
            PrefabManager.Instance.RegisterPrefabs();

            ZNet.HostSetup(!client, dedicated, worldName);
            Create<ZNet>("ZNet");
            // The world's scene objects beside Game (zones and global keys, time of day, raid events).
            Create<ZoneSystem>("ZoneSystem");
            Create<EnvMan>("EnvMan");
            Create<RandEventSystem>("RandEventSystem");
            Create<Game>("Game");
            Create<global::Console>("Console");
            if (!dedicated)
            {
                Create<Chat>("Chat");
                SceneObject("Radial menu", () => Scene.Radial(Create<Hud>("Hud")));
                SceneObject("Minimap", () => Scene.Minimap());
                SceneObject("InventoryGui", () => Scene.InventoryGui());
                SceneObject("Menu", () => Scene.Menu());
                Create<MessageHud>("MessageHud");
                CreateCamera();
                GUIManager.CreateCustomGUI();
            }
            Terminal.InitTerminal();
            // A client's player comes once it is connected (Game.UpdateRespawn).
            if (!dedicated && !client) CreateLocalPlayer();
        }

        /// <summary>The player's camera rig: the main camera with the GameCamera on it.</summary>
        private static void CreateCamera()
        {
            var go = new GameObject("_GameCamera") { tag = "MainCamera" };
            go.AddComponent<Camera>();
            go.AddComponent<GameCamera>();
        }

        private static void SceneObject(string name, System.Action build)
        {
            try
            {
                build();
            }
            catch (System.Exception e)
            {
                _log.LogError($"{name}: {e}");
            }
        }

        private static T Create<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            try
            {
                return go.AddComponent<T>();
            }
            catch (System.Exception e)
            {
                _log.LogError($"{name}: {e}");
                return go.GetComponent<T>();
            }
        }

        /// <summary>The local player: the game spawns an instance of its Player prefab on the ground of the
        /// spawn point (the world's start location) once the world has placed it, and calls its OnSpawned.</summary>
        private static void CreateLocalPlayer()
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>("Player");
            if (prefab == null || prefab.GetComponent<Player>() == null || Game.instance == null)
            {
                _log.LogError("Local player: no Player prefab");
                return;
            }
            Game.instance.m_playerPrefab = prefab;
            Game.instance.RequestRespawn(0f);
            // As the game's loading screen: the world runs until the player stands in it.
            for (int i = 0; i < 600 && Player.m_localPlayer == null && !HostLoop.QuitRequested; i++) RunFrame();
        }

        // ---- frames and standard input ---------------------------------------------------

        private static int RunFrames(int? limit)
        {
            var lines = new ConcurrentQueue<string>();
            bool inputEnded = false;
            var reader = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = System.Console.In.ReadLine()) != null) lines.Enqueue(line);
                }
                catch (IOException) { }
                Volatile.Write(ref inputEnded, true);
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();

            var clock = Stopwatch.StartNew();
            int frames = 0;
            int afterInput = -1;
            while (!HostLoop.QuitRequested)
            {
                if (limit.HasValue && frames >= limit.Value) break;
                // Typed lines reach the game once its world has run a frame (the plug-in registers its RPCs in Update).
                while (frames > 0 && !HostLoop.QuitRequested && lines.TryDequeue(out string line)) RunLine(line);
                if (HostLoop.QuitRequested) break;
                RunFrame();
                frames++;
                if (_pendingScene != null) LoadPendingScene();
                if (Volatile.Read(ref inputEnded) && lines.IsEmpty)
                {
                    if (afterInput < 0) afterInput = FramesAfterInput;
                    if (--afterInput <= 0 && !limit.HasValue) break;
                }
                // Frames keep the game's pace.
                long due = (long)(frames * FrameTime * 1000f);
                long wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
            return frames;
        }

        private static void RunFrame()
        {
            try
            {
                HostLoop.Frame(FrameTime);
            }
            catch (System.Exception e)
            {
                _log.LogError("Frame: " + e);
            }
        }

        /// <summary>One console line: chat commands ("/...") through the chat when there is one, the rest through the console.</summary>
        private static void RunLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            if (line.TrimStart().StartsWith("key ", System.StringComparison.OrdinalIgnoreCase))
            {
                PressKeys(line.Trim().Substring(4).Trim());
                return;
            }
            try
            {
                Terminal terminal = line.TrimStart().StartsWith("/") && Chat.instance != null ? Chat.instance : global::Console.instance;
                if (terminal == null)
                {
                    _log.LogWarning("No console to run: " + line);
                    return;
                }
                terminal.TryRunCommand(line, false, false);
            }
            catch (System.Exception e)
            {
                _log.LogError($"{line}: {e}");
            }
        }

        /// <summary>The keyboard: "key I", "key LeftAlt+C" holds the keys (KeyCode names; a digit is the digit key)
        /// down together for the next frame; "key CapsLock 2" holds it for two seconds of frames.</summary>
        private static void PressKeys(string keys)
        {
            var codes = new List<KeyCode>();
            string[] words = keys.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            float seconds = 0f;
            if (words.Length == 0 || words.Length > 2 || words.Length == 2
                && !float.TryParse(words[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds))
            {
                _log.LogWarning("A key line is: key NAME [SECONDS]");
                return;
            }
            foreach (string name in words[0].Split('+', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                string n = name.Length == 1 && char.IsDigit(name[0]) ? "Alpha" + name : name;
                if (n.Any(char.IsLetter) && System.Enum.TryParse(n, true, out KeyCode code)) codes.Add(code);
                else
                {
                    _log.LogWarning("No such key: " + name);
                    return;
                }
            }
            HostLoop.PressKeys(codes, Mathf.CeilToInt(seconds / FrameTime));
        }

        /// <summary>The end of the game: Application.quitting, then every object is destroyed (OnDestroy).</summary>
        private static void Shutdown()
        {
            try
            {
                if (!HostLoop.QuitRequested) Application.Quit(0);
                foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null).ToList())
                    Object.DestroyImmediate(go);
            }
            catch (System.Exception e)
            {
                _log.LogError("Shutdown: " + e);
            }
        }

        // ---- options ---------------------------------------------------------------------

        private sealed class Options
        {
            public bool NoGraphics;
            public bool BatchMode;
            public string GameFolder = "game";
            public string PluginPath;
            public string WorldName = "Dedicated";
            public int? Frames;
            public int Port;
            public ulong? SteamId;
            public bool MainMenu;
            public string Character;

            public static Options Parse(string[] args)
            {
                var o = new Options();
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    string Next() => i + 1 < args.Length ? args[++i] : throw new System.ArgumentException(a + " needs a value");
                    switch (a)
                    {
                        case "-nographics": o.NoGraphics = true; break;
                        case "-batchmode": o.BatchMode = true; break;
                        case "--game-folder": o.GameFolder = Next(); break;
                        case "--plugin": o.PluginPath = Next(); break;
                        case "--world": o.WorldName = Next(); break;
                        // -port: the game's own dedicated-server option (the plug-in reads it too, as the port its licence and proofs name).
                        case "--port":
                        case "-port":
                            if (!int.TryParse(Next(), out int port) || port <= 0 || port > 65535) throw new System.ArgumentException(a + " needs a port number");
                            o.Port = port;
                            break;
                        case "--steam-id":
                            if (!ulong.TryParse(Next(), out ulong id) || id == 0) throw new System.ArgumentException("--steam-id needs a number");
                            o.SteamId = id;
                            break;
                        case "--menu": o.MainMenu = true; break;
                        case "--character": o.Character = Next(); o.MainMenu = true; break;
                        // The plug-in's own options (it reads the command line itself): the menu joins that server as that character.
                        case "-mmojoin":
                            o.MainMenu = true;
                            Next();
                            o.Character ??= Next();
                            if (i + 1 < args.Length && !args[i + 1].StartsWith("-")) i++;
                            break;
                        case "-mmochar": Next(); break;
                        case "--frames":
                            if (!int.TryParse(Next(), out int n) || n < 0) throw new System.ArgumentException("--frames needs a number");
                            o.Frames = n;
                            break;
                        default: throw new System.ArgumentException("Unknown option " + a);
                    }
                }
                o.PluginPath = Path.GetFullPath(o.PluginPath ?? DefaultPluginPath());
                return o;
            }

            /// <summary>Beside the host's own dll, else the plug-in's build output under the repository root
            /// (the current folder or one above the host).</summary>
            private static string DefaultPluginPath()
            {
                const string dll = "ValheimMMO.dll";
                string beside = Path.Combine(System.AppContext.BaseDirectory, dll);
                if (File.Exists(beside)) return beside;
                string relative = Path.Combine("src", "bin", "Debug", "net10.0", dll);
                var roots = new List<string> { Directory.GetCurrentDirectory() };
                for (var d = new DirectoryInfo(System.AppContext.BaseDirectory); d != null; d = d.Parent) roots.Add(d.FullName);
                foreach (string root in roots)
                {
                    string candidate = Path.Combine(root, relative);
                    if (File.Exists(candidate)) return candidate;
                }
                return Path.Combine(Directory.GetCurrentDirectory(), relative);
            }
        }
    }
}
